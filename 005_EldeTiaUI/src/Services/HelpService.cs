/*
 * Opens the help URL stored in application settings through the process service.
 */
using System.Diagnostics;
using Catel;
using Catel.Logging;
using Catel.Services;
using EldeTia.UI.Services.Interfaces;

namespace EldeTia.UI.Services
{
    public class HelpService : IHelpService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HelpService));

        private readonly IProcessService _processService;

        public HelpService(IProcessService processService)
        {
            Argument.IsNotNull(() => processService);

            _processService = processService;
        }
        
        public void ShowHelp(string topic)
        {
            Log.Debug("Showing Help : Url : {0}", Properties.Settings.Default.HelpUrl);
            ProcessContext processContext = new ProcessContext();
            // Shell execute lets the operating system open the URL with its default handler
            // instead of treating it as an executable path. The topic argument does not affect
            // which page opens.
            processContext.UseShellExecute = true;
            processContext.FileName = Properties.Settings.Default.HelpUrl;
            _processService.StartProcess(processContext, null);
        }
    }
}
