/*
 * Checks that the window writes its options to calc.dat in the current folder on close and reads
 * them back at the next start. It also checks that a file carrying another major version is
 * skipped, and that the file is deleted when saving on exit is off. Each test gets a new temp
 * folder as its current folder, and Dispose restores the old folder and deletes the new one. As
 * the current folder belongs to the whole process, this relies on the tests running one at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Calculator {
    // Each test runs in a folder of its own, where the window keeps calc.dat.
    public class SettingsTests : IDisposable {
        readonly string oldFolder = Environment.CurrentDirectory;
        readonly string folder    = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SettingsTests() {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose() {
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
        }

        static MenuItem Options(MainForm form, int index) { return form.Menu.MenuItems[1].MenuItems[index]; }

        // Sets every saved option away from its default, as a person would, then closes the window.
        static void SetOptionsAndClose(bool saveOnExit) {
            // Every step changes an option from its default; the Options indices count the
            // separators, so 4 is Opacity, 5 Size and 8 the save toggle.
            MainForm form = new MainForm();
            form.Show();
            Options(form, 0).PerformClick();              // Always on top
            Options(form, 1).PerformClick();              // Show on taskbar
            Options(form, 2).PerformClick();              // Windows XP styles
            Options(form, 4).MenuItems[2].PerformClick(); // Opacity 75 %
            Options(form, 5).MenuItems[1].PerformClick(); // Size: Compact
            if (!saveOnExit) Options(form, 8).PerformClick();
            // Set after the compact preset so the saved size differs from what the preset would
            // give.
            form.ClientSize = new Size(300, 120);
            form.stackTextBox.BackColor = Color.Yellow;
            form.inputTextBox.ForeColor = Color.Red;
            MainForm.Check(form.formatPanel, Calc.NumberStringFormats.FixedDecimal);
            form.SetNumberOfDecimals(4);
            form.inputTextBox.Text = "7";
            // Memory, Store, 1 stores the pending 7, which with FixedDecimal and 4 decimals is
            // later shown as "7.0000".
            form.Menu.MenuItems[0].MenuItems[0].MenuItems[0].PerformClick();
            // Closing runs OnClosed, which saves or deletes calc.dat.
            form.Close();
        }

        static void AssertDefaults(MainForm form) {
            Assert.False(form.AlwaysOnTop);
            Assert.True(form.UseWinXPStyles);
            Assert.Equal(MainForm.SizePreset.Full, form.sizePreset);
            Assert.Equal("0", form.memRecall1.Text);
        }

        [Fact]
        public void ClosingSavesTheSettingsAndTheNextStartLoadsThem() {
            SetOptionsAndClose(true);
            using (MainForm form = new MainForm()) {
                Assert.True(form.AlwaysOnTop);
                Assert.False(form.ShowOnTaskbar);
                Assert.False(form.UseWinXPStyles);
                Assert.Equal(0.75, form.Opacity);
                Assert.Equal(MainForm.SizePreset.Compact, form.sizePreset);
                Assert.Equal(new Size(300, 120), form.ClientSize);
                Assert.Equal(Color.Yellow.ToArgb(), form.stackTextBox.BackColor.ToArgb());
                Assert.Equal(Color.Red.ToArgb(), form.inputTextBox.ForeColor.ToArgb());
                Assert.Equal("7.0000", form.memRecall1.Text);
            }
        }

        [Fact]
        public void SettingsOfAnotherVersionAreSkipped() {
            SetOptionsAndClose(true);
            // OpenWrite does not truncate, and Write(int) replaces the first four bytes with the
            // next major version, so the loader must refuse the file and leave the defaults.
            using (FileStream file = File.OpenWrite("calc.dat"))
                new BinaryWriter(file).Write(MainForm.Version.Major + 1);
            using (MainForm form = new MainForm())
                AssertDefaults(form);
        }

        [Fact]
        public void WithoutSaveOnExitClosingDeletesTheSettings() {
            SetOptionsAndClose(true);
            // The second close, with saving turned off, must remove the file the first one wrote.
            SetOptionsAndClose(false);
            Assert.False(File.Exists("calc.dat"));
            using (MainForm form = new MainForm())
                AssertDefaults(form);
        }
    }
}
