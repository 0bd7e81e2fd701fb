using System;
using System.Collections.Generic;
using System.Threading;
using BRIRAVIK.Services;
using ShopManager.View;
using Xunit;

namespace ShopManager.Tests
{
    public class MessageBoxTests
    {
        /// <summary>
        /// Every confirmation of the program reads the clicked button from the dialog service's
        /// message box, which takes it only when the modal window ends with true.
        /// </summary>
        [WpfFact]
        public void AClickedButtonEndsTheMessageBoxWithItsText()
        {
            bool? shown = null;
            Exception error = null;
            var answer = new MessageDialogViewModel { Buttons = new List<MessageDialogButton> { new MessageDialogButton("Yes"), new MessageDialogButton("No") } };
            var thread = new Thread(() =>
            {
                try
                {
                    var window = new MessageDialogWindow { DataContext = answer };
                    window.ContentRendered += (s, e) => answer.Buttons[1].ClickCommand.Execute(null);
                    shown = window.ShowDialog();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            Assert.Null(error);
            Assert.True(shown);
            Assert.Equal("No", answer.Result);
        }
    }
}
