/*
 * Saves and restores the window's settings and the calculator's memory registers in a binary file
 * named by a relative path, which is resolved against the current working directory. The file
 * starts with the four parts of the program version. LoadSettings reads the rest only when those
 * parts equal MainForm.Version, because the fields carry no tags and must be read in exactly the
 * order SaveSettings writes them. A missing file leaves the defaults and just redraws the memory
 * menu, and a version mismatch only sets the Full size preset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calculator {
    public class Settings {
        static readonly string file = "calc.dat";

        /// <summary>
        /// Any exception is swallowed, so a failed delete leaves the file in place.
        /// </summary>
        internal static void DeleteSettings() {
            try { System.IO.File.Delete(file); }
            catch (Exception) {}
        }
        
        internal static void SaveSettings(MainForm mainForm) {
            // File.Create overwrites an existing file, and the using block closes the writer even
            // if a write throws.
            using (System.IO.BinaryWriter saveFile = new System.IO.BinaryWriter(System.IO.File.Create(file)) ) {
                // save version information
                Version appVersion = MainForm.Version;
                saveFile.Write(appVersion.Major);   // Major
                saveFile.Write(appVersion.Minor);   // Minor
                saveFile.Write(appVersion.Build);   // Build
                saveFile.Write(appVersion.Revision);// Revision

                // save setting information
                saveFile.Write(mainForm.UseWinXPStyles);
                saveFile.Write(mainForm.AlwaysOnTop);
                saveFile.Write(mainForm.ShowOnTaskbar);
                saveFile.Write(mainForm.ClientSize.Width);
                saveFile.Write(mainForm.ClientSize.Height);
                saveFile.Write((int)mainForm.sizePreset);

                // One colour per target, chosen by targetForeColor: the foreground for flagged
                // targets and the background for the rest. LoadSettings assigns it back the same
                // way and in the same order.
                for (int i = 0; i < mainForm.colorTargets.Length; i++) {
                    Color col = mainForm.targetForeColor[i] ? mainForm.colorTargets[i].ForeColor :
                                                              mainForm.colorTargets[i].BackColor;
                    saveFile.Write(col.ToArgb());
                }
                saveFile.Write(mainForm.Opacity);
                saveFile.Write((int)mainForm.calc.NumberStringFormat);
                saveFile.Write(mainForm.calc.NumberOfDecimals);

                // save memory registers
                for (int i = 0; i < mainForm.calc.memory.Length; i++)
                    saveFile.Write(mainForm.calc.memory[i]);
            }
        }

        internal static void LoadSettings(MainForm mainForm) {
            if (!System.IO.File.Exists(file))
            {// if file doesn't exist, don't load, just make sure the memory menu is up to date.
                mainForm.calc.UpdateMemoryMenu();
                return;
            }

            // Layout of the form and its panels is suspended while many properties change, then
            // resumed with a layout pass at the end.
            mainForm.buttonPanel  .SuspendLayout();
            mainForm.formatPanel  .SuspendLayout();
            mainForm.numBasePanel .SuspendLayout();
            mainForm.trigInvHypPanel.SuspendLayout();
            mainForm.trigDegRadPanel.SuspendLayout();
            mainForm.SuspendLayout();

            // A truncated file ends the load early: what was read stays, the rest keeps its
            // defaults, and the layout below is still resumed.
            try {
                using (System.IO.BinaryReader loadFile = new System.IO.BinaryReader( System.IO.File.OpenRead(file) )) {

                    // read version information
                    Version loadedVersion = new Version(
                        loadFile.ReadInt32(), // Major
                        loadFile.ReadInt32(), // Minor
                        loadFile.ReadInt32(), // Build
                        loadFile.ReadInt32()  // Revision
                    );

                    // Version equality compares all four parts.
                    if (loadedVersion == MainForm.Version)
                    {// if version matches, load settings
                        mainForm.UseWinXPStyles = loadFile.ReadBoolean();
                        mainForm.AlwaysOnTop    = loadFile.ReadBoolean();
                        mainForm.ShowOnTaskbar  = loadFile.ReadBoolean();

                        int w = loadFile.ReadInt32();
                        int h = loadFile.ReadInt32();

                        // The preset is applied before ClientSize, so the saved size is the last
                        // size set.
                        mainForm.SetSizePreset((MainForm.SizePreset) loadFile.ReadInt32());
                        mainForm.ClientSize = new System.Drawing.Size(w, h);

                        for(int i = 0; i < mainForm.colorTargets.Length; i++) {
                            Color col = Color.FromArgb(loadFile.ReadInt32());
                            if (mainForm.targetForeColor[i])
                                mainForm.colorTargets[i].ForeColor = col;
                            else
                                mainForm.colorTargets[i].BackColor = col;
                        }

                        mainForm.Opacity = loadFile.ReadDouble();

                        mainForm.SetNumberStringFormat((Calc.NumberStringFormats) loadFile.ReadInt32());
                        mainForm.SetNumberOfDecimals(loadFile.ReadInt32());

                        // The registers are written into the array directly, so the menu has to be
                        // redrawn afterwards.
                        for (int i = 0; i < mainForm.calc.memory.Length; i++)
                            mainForm.calc.memory[i] = loadFile.ReadDouble();

                        mainForm.calc.UpdateMemoryMenu();
                    }
                    else
                    {// if settings file isn't compatible, use default settings
                        mainForm.SetSizePreset(MainForm.SizePreset.Full);
                    }
                }
            }
            catch (System.IO.EndOfStreamException) {}
            
            mainForm.buttonPanel  .ResumeLayout(true);
            mainForm.formatPanel  .ResumeLayout(true);
            mainForm.numBasePanel .ResumeLayout(true);
            mainForm.trigInvHypPanel.ResumeLayout(true);
            mainForm.trigDegRadPanel.ResumeLayout(true);
            mainForm.ResumeLayout(true);
        }
    }
}
