/*
 * Common base for tab view models: a title, a property-changed helper, an always-true Enabled, and
 * an empty AttachDevice that tabs override to bind to a device.
 */
using ApolloDTE.Models;
using System.ComponentModel;

namespace ApolloDTE.ViewModels
{
    class ITabViewModel : INotifyPropertyChanged
    {
        public string Title { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default empty name tells listeners that all properties may have changed.
        /// </summary>
        protected void Change(string Property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
            }
        }

        public bool Enabled { get { return true; } }

        public virtual void AttachDevice(IDevice Device)
        {

        }
    }
}
