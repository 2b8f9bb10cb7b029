/*
 * Keeps an in-memory basket of components, each identified by a category and file name pair, and
 * persists it as Basket.xml in the application data directory. Callers check and edit the shared
 * BasketModel through the query, add and remove methods. Slash-separated paths are mapped to that
 * pair from their last two segments. LoadBasket refills the model from disk and SaveBasket writes
 * a snapshot back, and both log and swallow failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Schema;
using Catel;
using Catel.Logging;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Core.Utils;
using EldeTia.Data.Model;
using EldeTia.UI.Models;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Services
{
    public class BasketService : IBasketService
    {
        #region Fields
        private static readonly ILog Log = LogManager.GetLogger(typeof(BasketService));

        private readonly IViewModelFactory _viewModelFactory;

        private readonly IUIVisualizerService _uiVisualizerService;

        private BasketModel _basketModel;
        #endregion

        #region Properties

        /// <summary>
        /// Created once in the constructor and never replaced, so bindings to it stay valid;
        /// LoadBasket changes its contents and fields in place.
        /// </summary>
        public BasketModel BasketModel
        {
            get { return _basketModel; }
            private set { _basketModel = value; }
        }
        #endregion

        #region Constructors

        public BasketService(IViewModelFactory viewModelFactory, IUIVisualizerService uiVisualizerService)
        {
            Argument.IsNotNull(() => uiVisualizerService);
            Argument.IsNotNull(() => viewModelFactory);

            _viewModelFactory = viewModelFactory;
            _uiVisualizerService = uiVisualizerService;

            BasketModel = new BasketModel();
        }
        #endregion

        #region Methods

        public bool IsComponentInBasket(DynamicProxy<Component> component)
        {
            // A null proxy counts as not in the basket rather than throwing.
            if (component == null)
            {
                return false;
            }

            else
            {
                return BasketModel.Contains(component.ProxiedObject.Category, component.ProxiedObject.FileName);
            }
        }
        
        public bool IsComponentInBasket(string category, string fileName)
        {
            return BasketModel.Contains(category, fileName);
        }

        /// <summary>
        /// Example: "Parts/Bolts/m6.step" gives category "Bolts" and file name "m6.step"; a path
        /// with no slash gets an empty category.
        /// </summary>
        public bool IsPathInBasket(string path)
        {
            var category = GetCategoryFromPath(path);
            var filename = GetFileNameFromPath(path);

            return BasketModel.Contains(category, filename);
        }

        public void AddComponent(string category, string fileName)
        {
            // Adding a pair that is already present does nothing.
            if (!BasketModel.Contains(category, fileName))
            {
                var newItem = new BasketItem { Category = category, FileName = fileName };
                BasketModel.BasketCollection.Add(newItem);
            }
        }

        public void RemoveComponent(string category, string name)
        {
            var querableList = BasketModel.BasketCollection;

            // string.Equals here is ordinal and case-sensitive, and only the first match is
            // removed; an unknown pair is ignored.
            var item = querableList.FirstOrDefault(b => b.Category.Equals(category) && b.FileName.Equals(name));

            if (item != null)
            {
                BasketModel.BasketCollection.Remove(item);
            }
        }

        public async Task<bool?> ShowDialogAsync(WorkspaceViewModel workspaceViewModel)
        {
            // Failures while creating or showing the dialog are logged and returned as null, so a
            // null result can mean either no dialog result or an error.
            try
            {
                var basketViewModel = _viewModelFactory.CreateViewModel<BasketViewModel>(workspaceViewModel);
                var result = await _uiVisualizerService.ShowDialogAsync(basketViewModel);
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }

        public void LoadBasket()
        {
            try
            {
                var appDataPath = GetApplicationDirectory();
                var path = System.IO.Path.Combine(appDataPath, "Basket.xml");

                // A missing file leaves the current basket untouched.
                if (System.IO.File.Exists(path))
                {
                    var loadedBasket = XmlUtils.DeserializeFromXml<Basket>(path);

                    // Clearing happens outside the suspended block, so it raises its own
                    // notification; if a later step throws, the basket stays cleared or partly
                    // filled.
                    BasketModel.BasketCollection.Clear();

                    BasketModel.Id = loadedBasket.Id;
                    BasketModel.Title = loadedBasket.Title;

                    // Notifications are held back while items are added, so observers are not
                    // updated once per item.
                    using (BasketModel.BasketCollection.SuspendChangeNotifications())
                    {
                        foreach (var item in loadedBasket.Items)
                        {
                            // The collection was just cleared, so this check can only match
                            // entries added earlier in this loop, that is, repeats within the file
                            // itself.
                            if (BasketModel.Contains(item.Category, item.FileName))
                            {
                                BasketModel.BasketCollection.Remove(item);
                            }
                            BasketModel.BasketCollection.Add(item);
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Basket Load Failed");
            }
        }

        public void SaveBasket()
        {            
            try
            {
                // Copies the model into a plain Basket with a list snapshot of the items; this
                // overwrites the file LoadBasket reads.
                var basketToSave = new Basket();

                basketToSave.Id = BasketModel.Id;
                basketToSave.Title = BasketModel.Title;
                basketToSave.Items = BasketModel.BasketCollection.ToList();

                var appDataPath = GetApplicationDirectory();

                var path = System.IO.Path.Combine(appDataPath, "Basket.xml");
                
                XmlUtils.SerializeObject(basketToSave, path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Basket Save Failed");               
            }
        }

        public string GetCategoryFromPath(string filepath)
        {
            try
            {
                // RemoveEmptyEntries drops empty segments, so "a/b/" yields category "a"; a null
                // path throws inside the try and returns an empty string.
                var parts = filepath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length > 1)
                {
                    return parts[parts.Length - 2];
                }
            }
            catch(Exception ex)
            {
                Log.Debug(ex, $"Failed to get category from file path '{filepath}'");
            }

            return string.Empty;
        }

        public string GetFileNameFromPath(string filepath)
        {
            try
            {
                var parts = filepath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // An empty or slash-only path gives no parts, so the index -1 throws and the
                // method falls through to the empty string.
                return parts[parts.Length - 1];
            }
            catch(Exception ex)
            {
                Log.Debug(ex, $"Failed to get filename from file path '{filepath}'");
            }

            return string.Empty;
        }

        private string GetApplicationDirectory()
        {
            // Creating the directory when missing lets LoadBasket and SaveBasket build their file
            // path without checking it.
            var appDataPath = PathUtils.GetApplicationDataDirectory();
            
            if(!System.IO.Directory.Exists(appDataPath))
            {
                Log.Debug("Creating Application Data Directory: {0}", appDataPath);
                System.IO.Directory.CreateDirectory(appDataPath);
            }

            return appDataPath;
        }
        #endregion
    }
}
