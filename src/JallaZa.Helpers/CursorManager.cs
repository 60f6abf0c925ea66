using System;
using System.Windows.Input;

namespace JallaZa.Helpers
{
    /// <summary>
    /// Shows the wait cursor while it lives; Dispose puts the previous cursor back.
    /// </summary>
    public class CursorManager : IDisposable
    {
        private readonly Cursor _oldCursor;

        public CursorManager()
        {
            _oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _oldCursor;
        }
    }
}
