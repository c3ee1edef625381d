/*
 * Drives the help dialog through Module1's show, hide and kill calls and checks the result through
 * Globals: the dialog object, its thread and the DialogX/DialogY settings in the plug-in's config
 * file. Killing is expected to end the dialog's thread and save its position. After a kill, the
 * next show is expected to build a new dialog.
 */
using System.Configuration;
using System.Threading;
using Xunit;

namespace CyleDor.Tests
{
    public unsafe class DialogTests
    {
        private static void ShowDialog(string page)
        {
            sbyte* url = Globals.convertString(page);
            Module1.ShowDialog(0, url);
            Module1.FreeMemory(url);
        }

        private static bool DialogVisible()
        {
            VSAHelpDialog dialog = Globals.myHelpDialog;
            // Invoke runs the lambda on the dialog's own thread and waits for it, so Visible is
            // read where the control lives.
            return (bool)dialog.Invoke(new System.Func<bool>(() => dialog.Visible));
        }

        [Fact]
        public void DialogShowsHidesAndIsKilledOnItsOwnThread()
        {
            ShowDialog("chart;SOS");
            Assert.Equal(1, Module1.IsDialogRunning());
            Assert.True(DialogVisible());
            // Text is set after the resources are read: the dialog was built whole.
            Assert.Equal("Indicator Help", Globals.myHelpDialog.Text);
            VSAHelpDialog first = Globals.myHelpDialog;
            Module1.HideDialog();
            Assert.False(DialogVisible());

            Module1.KillDialog();
            // IsDialogRunning gives 1 while the dialog exists and -1 once it has been killed.
            Assert.Equal(-1, Module1.IsDialogRunning());
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(Globals.GetAssemblyPath()).AppSettings.Settings;
            Assert.NotNull(settings["DialogX"]);
            Assert.NotNull(settings["DialogY"]);

            ShowDialog("chart;SOW");
            // A different object shows the kill discarded the old dialog and the next show built a
            // fresh one.
            Assert.NotSame(first, Globals.myHelpDialog);
            Assert.True(DialogVisible());
            Module1.KillDialog();
        }

        [Fact]
        public void DialogSavesItsPlaceWhenTheConfigHasNoneYet()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(Globals.GetAssemblyPath());
            // Removing both keys and saving first means the values found afterwards can only have
            // been written by the kill below.
            config.AppSettings.Settings.Remove("DialogX");
            config.AppSettings.Settings.Remove("DialogY");
            config.Save();
            ShowDialog("chart;SOS");
            Thread dialogThread = Globals.windowThread;
            Module1.KillDialog();
            // KillDialog is expected to have ended the dialog's thread by the time it returns.
            Assert.False(dialogThread.IsAlive);
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(Globals.GetAssemblyPath()).AppSettings.Settings;
            Assert.NotNull(settings["DialogX"]);
            Assert.NotNull(settings["DialogY"]);
        }
    }
}
