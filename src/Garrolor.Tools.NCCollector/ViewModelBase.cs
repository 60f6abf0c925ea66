/*
 * Abstract base that adds an async load step and disposal to property-change notification.
 */
using System;
using System.Threading.Tasks;
using JallaZa.Helpers;

namespace Garrolor.Tools.NCCollector
{
    public abstract class ViewModelBase : NotifyPropertyChanged, IDisposable
    {
        public abstract Task LoadAsync();
        public abstract void Dispose();
    }
}
