using System.Threading.Tasks;
using EldeTia.Data.Model;
using EldeTia.UI.Models;
using EldeTia.UI.ViewModels;

namespace EldeTia.UI.Services.Interfaces
{
    /// <summary>
    /// Service which handles basket collection
    /// </summary>
    public interface IBasketService
    {
        /// <summary>
        /// Gets the basket model.
        /// </summary>
        /// <value>The basket model.</value>
        BasketModel BasketModel { get; }

        /// <summary>
        /// Determines whether the specified component is in the basket.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <returns><c>true</c> if [is component in basket] [the specified component]; otherwise, <c>false</c>.</returns>
        bool IsComponentInBasket(DynamicProxy<Component> component);

        /// <summary>
        /// Determines whether the specified category is component in basket.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns><c>true</c> if [is component in basket] [the specified category]; otherwise, <c>false</c>.</returns>
        bool IsComponentInBasket(string category, string fileName);

        /// <summary>
        /// Determines whether the specified path is in the basket.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns><c>true</c> if [is path in basket] [the specified path]; otherwise, <c>false</c>.</returns>
        bool IsPathInBasket(string path);

        /// <summary>
        /// Adds the component.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="filename">The filename.</param>
        void AddComponent(string category, string filename);

        /// <summary>
        /// Removes the component.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="filename">The filename.</param>
        void RemoveComponent(string category, string filename);

        /// <summary>
        /// Shows the basket dialog.
        /// </summary>
        Task<bool?> ShowDialogAsync(WorkspaceViewModel workspaceViewModel);

        /// <summary>
        /// Splits a component path into its category part. It is the counterpart of
        /// GetFileNameFromPath, so the two results together identify a component for AddComponent
        /// and RemoveComponent.
        /// </summary>
        string GetCategoryFromPath(string filepath);

        /// <summary>
        /// Returns the file name part of the same path that GetCategoryFromPath splits.
        /// </summary>
        string GetFileNameFromPath(string filepath);

        /// <summary>
        /// Replaces the basket contents in memory with the stored basket.
        /// </summary>
        void LoadBasket();

        /// <summary>
        /// Writes the current basket out. Changes made with AddComponent or RemoveComponent are
        /// otherwise held only in memory.
        /// </summary>
        void SaveBasket();
    }
}
