/*
 * Stores views and returns a stored view by its type.
 */
using System;
using Catel.MVVM.Views;

namespace EldeTia.UI.Interfaces
{
    interface IViewCache
    {
        IView GetView(Type type);

        void CacheView(IView view);
    }
}
