using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace JallaZa.Helpers
{
    /// <summary>
    /// Base for bindable objects: raises PropertyChanged, counts the validation errors of bound
    /// controls and listens to weak events.
    /// </summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged, IWeakEventListener
    {
        private int _validationErrorCount = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True while any bound control holds a value that failed validation.
        /// </summary>
        public bool HasValidationError => _validationErrorCount > 0;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void SetValidationError(ValidationErrorEventAction action)
        {
            bool hadError = HasValidationError;
            if (action == ValidationErrorEventAction.Added) _validationErrorCount++;
            else if (_validationErrorCount > 0) _validationErrorCount--;

            if (hadError != HasValidationError) RaisePropertyChanged("HasValidationError");
        }

        /// <summary>
        /// WPF treats false from a listener as a fatal error, so the event counts as handled.
        /// </summary>
        public virtual bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            return true;
        }
    }
}
