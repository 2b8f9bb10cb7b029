/*
 * Collects UI elements that other parts of the application register for the main view, each with a
 * command string, input gesture, display text and optional image. Registrations are kept in
 * arrival order in a list exposed through MainViewModules, which returns the live list rather than
 * a copy, so consumers see later registrations and can alter the list. The nested MainViewModule
 * class only carries these values.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Catel.Windows.Input;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.Services
{
    public class MainViewService : IMainViewService
    {
        public IList<IMainViewModule> MainViewModules => _mainViewModules;
        
        private IList<IMainViewModule> _mainViewModules = new List<IMainViewModule>();

        /// <summary>
        /// No checks are made, so registering the same element or command string twice adds two
        /// entries.
        /// </summary>
        public void RegisterFrameworkElement(FrameworkElement frameworkElement, string commandString, InputGesture inputGesture, string commandText, ImageSource imageSource = null)
        {
            _mainViewModules.Add(new MainViewModule()
            {
                FrameworkElement = frameworkElement,
                CommandString = commandString,
                InputGesture = inputGesture,
                CommandText = commandText,
                ImageSource = imageSource
            });
        }

        /// <summary>
        /// Private, so entries can only be created through RegisterFrameworkElement and are seen
        /// outside as IMainViewModule.
        /// </summary>
        private class MainViewModule :IMainViewModule
        {
            private string _commandString;
            private string _commandText;
            private FrameworkElement _frameworkElement;
            private ImageSource _imageSource;
            private InputGesture _inputGesture;

            public string CommandString
            {
                get => _commandString;
                set
                {
                    _commandString = value;
                }
	        }

            public string CommandText
            {
                get => _commandText;
                set
                {
                    _commandText = value;
                }
	        }

            public FrameworkElement FrameworkElement
            {
                get => _frameworkElement;
                set
                {
                    _frameworkElement = value;
                }
	        }

            public ImageSource ImageSource
            {
                get => _imageSource;
                set
                {
                    _imageSource = value;
                }
	        }

            public InputGesture InputGesture
            {
                get => _inputGesture;
                set
                {
                    _inputGesture = value;
                }
	        }
        }
    }
}
