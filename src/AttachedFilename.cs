using System.ComponentModel;
using System.Reflection;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// A DTO representing a single file name.  So we can throw around a reference to a list
    /// of these in the UI without having to implement INotifying at the level of the list.
    /// </summary>
    [Obfuscation(Exclude = true)] //Needed for .NET obfuscation not breaking the WPF interface
    class AttachedFilename : INotifyPropertyChanged
    {
        public AttachedFilename(string filename)
        {
            // The field is set directly, so the initial name raises no PropertyChanged event.
            this.filename = filename;
        }

        private string filename;

        public string Filename
        {
            get => filename;
            set
            {
                filename = value;
                // This raises on every set, even when the value is unchanged, so bound views
                // re-read the name each time.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Filename)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
