/*
 * Empty view model that derives from ViewModelBase and adds nothing.
 */
namespace EldeTia.Client.ViewModels;

public class TestViewModel : ViewModelBase;
