/*
 * Helps tests drive view models whose work finishes later on other threads. Until polls a
 * condition. TagsTab works the EMV tags tab in the order a user would: after each choice it waits
 * for the SelectedSlot change that follows, and after Send it waits for the log line or the tag
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApolloDTE.Models;
using ApolloDTE.ViewModels;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// Waits for what the view models do in their async void handlers
    /// </summary>
    static class Ui
    {
        public static async Task Until(Func<bool> done)
        {
            // Checks up to 500 times, 20 ms apart, for about ten seconds. The final check asserts,
            // so a timeout fails the test instead of passing quietly.
            for (int i = 0; i < 500 && !done(); i++)
                await Task.Delay(20);
            Assert.True(done());
        }
    }

    /// <summary>
    /// The EMV Tags tab as a user works it: choose database, operation and slot, type the tag, press Send
    /// </summary>
    class TagsTab
    {
        public ApolloEMVTagsTabViewModel Vm;
        private int SlotChanges;

        public static async Task<TagsTab> Attach(IDevice device)
        {
            var tab = new TagsTab() { Vm = new ApolloEMVTagsTabViewModel(device) };
            // Counted with Interlocked because the event may be raised on another thread while the
            // test reads the count.
            tab.Vm.PropertyChanged += (s, e) => { if (e.PropertyName == "SelectedSlot") Interlocked.Increment(ref tab.SlotChanges); };
            tab.Vm.AttachDevice(device);
            // Attaching counts as done at the second SelectedSlot change.
            await Ui.Until(() => tab.SlotChanges == 2);
            return tab;
        }

        private async Task SlotsLoaded(Action choose)
        {
            // The count is read before the choice is made, so a change raised during choose still
            // ends the wait.
            int before = SlotChanges;
            choose();
            await Ui.Until(() => SlotChanges > before);
        }

        public Task Database(int database)
        {
            return SlotsLoaded(() => Vm.SelectedDatabase = Vm.Databases.First(x => x.Value == database));
        }

        public async Task Operation(string operation, int slot = 1)
        {
            await SlotsLoaded(() => Vm.SelectedOperation = operation);
            // The slot is set after the wait, so the reload started by the operation comes first.
            Vm.SelectedSlot = slot;
        }

        public async Task Send(string tag, string logged)
        {
            Vm.TagToAccess = tag;
            Vm.SendCommand.Execute(null);
            await Ui.Until(() => Vm.Log != null && Vm.Log.Contains(logged));
        }

        public async Task<List<EMVTagListViewModel.TagItem>> Get(string tag = null)
        {
            // Cleared first so that the wait below ends on this answer, not on tags left from the
            // last Get. A null tag asks for all tags.
            Vm.Tags.Clear();
            Vm.TagToAccess = tag;
            Vm.SendCommand.Execute(null);
            await Ui.Until(() => Vm.Tags.Tags != null);
            return Vm.Tags.Tags.ToList();
        }
    }
}
