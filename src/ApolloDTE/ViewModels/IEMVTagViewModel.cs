/*
 * Base state for EMV tag tab view models: the tag list, log, database, slot and operation choices,
 * the tag name to access, and the commands bound to buttons. These are plain auto-properties that
 * raise no notifications, so subclasses must call Change after assigning them, as the EMV tags tab
 * does.
 */
using ApolloDTE.Models;
using System.Collections.Generic;

namespace ApolloDTE.ViewModels
{
    class IEMVTagViewModel : ITabViewModel
    {
        
        public EMVTagListViewModel Tags { get; set; }
        public string Log { get; set; }

        //Command
        public BaseCommand ClearCommand { get; set; }
        public BaseCommand SendCommand { get; set; }


        //Databases
        public IEnumerable<KeyValuePair<string, int>> Databases { get; set; }
        public KeyValuePair<string, int> SelectedDatabase { get; set; }

        //Slot
        public IEnumerable<int> Slots { get; set; }
        public int SelectedSlot { get; set; }

        //Operation
        public IEnumerable<string> Operations { get; set; }
        public string SelectedOperation { get; set; }

        public string TagToAccess { get; set; }

        public BaseCommand ResetDatabaseCommand { get; set; }
        public BaseCommand LoadFromFileCommand { get; set; }
        public BaseCommand VerifyWithFileCommand { get; set; }
    }
}
