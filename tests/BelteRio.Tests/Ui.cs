using System;
using System.ComponentModel;
using System.Threading.Tasks;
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
            for (int i = 0; i < 500 && !done(); i++)
                await Task.Delay(20);
            Assert.True(done());
        }

        /// <summary>
        /// Task that ends when the view model has loaded the slots of its operation
        /// </summary>
        public static Task SlotsLoaded(INotifyPropertyChanged vm)
        {
            var loaded = new TaskCompletionSource();
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "SelectedSlot") loaded.TrySetResult(); };
            return loaded.Task;
        }
    }
}
