/*
 * Declares a file search service that implements IFileSearchService but has no fields, constructor
 * or methods of its own.
 */
namespace EldeTia.UI.Services;

using Catel;
using Catel.IoC;
using Catel.MVVM;
using Catel.Services;
using EldeTia.Core.Models;
using EldeTia.UI.Dialogs.ViewModels;
using EldeTia.UI.Events;
using EldeTia.UI.Services.Interfaces;
using EldeTia.UI.Utilities;
using EldeTia.UI.ViewModels;
using EldeTia.UI.Views;
using System.Windows;

public class FileSearchService : IFileSearchService
{
}
