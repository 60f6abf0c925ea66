using System.ComponentModel;
using System.Windows;

namespace JallaZa.Helpers
{
    /// <summary>
    /// One weak event manager per manager type, created on first use.
    /// </summary>
    public abstract class WeakEventManagerBase<TManager> : WeakEventManager where TManager : WeakEventManagerBase<TManager>, new()
    {
        public static void AddListener(object source, IWeakEventListener listener)
        {
            var manager = (TManager)GetCurrentManager(typeof(TManager));
            if (manager == null)
            {
                manager = new TManager();
                SetCurrentManager(typeof(TManager), manager);
            }
            manager.ProtectedAddListener(source, listener);
        }
    }

    /// <summary>
    /// Delivers INotifyPropertyChanged.PropertyChanged to weak listeners.
    /// </summary>
    public class NotifyPropertyChangedEventManager : WeakEventManagerBase<NotifyPropertyChangedEventManager>
    {
        protected override void StartListening(object source)
        {
            ((INotifyPropertyChanged)source).PropertyChanged += OnPropertyChanged;
        }

        protected override void StopListening(object source)
        {
            ((INotifyPropertyChanged)source).PropertyChanged -= OnPropertyChanged;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DeliverEvent(sender, e);
        }
    }
}
