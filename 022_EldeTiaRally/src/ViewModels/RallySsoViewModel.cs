/*
 * Holds the state of a Rally connect view: the auth manager passed in and checked for null, two
 * settable single sign-on values, and the window title.
 */
using Catel.Data;
using Catel.Logging;
using Catel.MVVM;
using EldeTia.Foundation.Interfaces;
using EldeTia.Rally.Models;
using System;

namespace EldeTia.Rally.ViewModels
{
    public sealed class RallySsoViewModel : ViewModelBase
    {
        internal readonly RallyRestApiAuthManager ApiAuthManager;

        public bool  SingleSignonReported   {get;set;}
        public Uri?  SingleSignonUri        {get;set;}

        public RallySsoViewModel(RallyRestApiAuthManager authManager)
        {
            Catel.Argument.IsNotNull(() => authManager);

            ApiAuthManager = authManager;
            Title = "Connect";
        }
    }
}
