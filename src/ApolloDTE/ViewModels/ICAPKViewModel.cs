/*
 * Base class for a CA public key tab view model: it holds the ICAPKAccess model, database and
 * operation choices, send and file commands, the key list with its selection, and a log. All are
 * plain auto-properties, so subclasses must raise changes themselves.
 */
using ApolloDTE.Models;
using System.Collections.Generic;

namespace ApolloDTE.ViewModels
{
    class ICAPKViewModel : ITabViewModel
    {
        protected ICAPKAccess _capk { get; set; }

        //Database
        public IEnumerable<KeyValuePair<string, int>> Databases { get; set; }
        public KeyValuePair<string, int> SelectedDatabase { get; set; }

        //Operation
        public IEnumerable<string> Operations { get; set; }
        public string SelectedOperation { get; set; }

        //Command
        public BaseCommand SendCommand { get; set; }
        public BaseCommand LoadFromFileCommand { get; set; }
        public BaseCommand VerifyWithFileCommand { get; set; }

        public IEnumerable<object> CaKeys { get; set; }
        public object SelectedCaKey { get; set; }
        public string Log { get; set; }

    }
}
