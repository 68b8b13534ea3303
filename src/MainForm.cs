/*
 * Builds the calculator window. It has a read-only stack display, an input box and, below them,
 * bordered panels of radio buttons, a grid of operation buttons, and the Memory and Options menus.
 * Each control only does one of two things: it hands an op, mode or memory command to the Calc
 * object, or it toggles a window property. The constructor wires every handler first and then
 * creates Calc. Next it checks the radio buttons that match Calc's current values, which writes
 * them back through the handlers, and last it loads the saved settings. On close the settings are
 * saved or their file is deleted, depending on the check mark of the save option.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calculator {
    public class MainForm : Form {
        /// <summary>
        /// The Size menu lists these in declaration order, so Full is its item 0 and Compact its
        /// item 1.
        /// </summary>
        public enum SizePreset { Full, Compact }

        internal static readonly Version Version = typeof(MainForm).Assembly.GetName().Version;

        // Button labels, indexed by Calc.Op.
        static readonly string[] opLabels = {
            "π", "e",
            "Enter", "Undo", "x⇄y", "R↑", "R↓", "Clr", "CA",
            "±", "1/x", "x²", "√x", "sin", "cos", "tan", "log2", "log", "ln",
            "2^x", "10^x", "e^x", "x!",
            "+", "−", "×", "÷", "x^y", "y√x", "and", "or", "xor", "mod", "<<", ">>",
        };

        /// <summary>
        /// Shows one value per line with the top of the stack last, as the tests read it.
        /// </summary>
        internal TextBox   stackTextBox = new TextBox();
        internal TextBox   inputTextBox = new TextBox();
        internal StatusBar statusBar    = new StatusBar();
        /// <summary>
        /// Unlike the Store items, these are kept as fields; their Text is never set here, and the
        /// tests read it as the stored value shown in the current base.
        /// </summary>
        internal MenuItem  memRecall1 = new MenuItem(), memRecall2 = new MenuItem(), memRecall3 = new MenuItem(),
                           memRecall4 = new MenuItem(), memRecall5 = new MenuItem(), memRecall6 = new MenuItem(),
                           memRecall7 = new MenuItem(), memRecall8 = new MenuItem(), memRecall9 = new MenuItem(),
                           memRecall10 = new MenuItem();

        /// <summary>
        /// The option panels are filled by AddRadioButtons; checking one of their buttons with
        /// Check fires its handler, which is how startup and the tests change Calc's modes.
        /// </summary>
        internal FlowLayoutPanel buttonPanel     = new FlowLayoutPanel();
        internal FlowLayoutPanel numBasePanel    = new FlowLayoutPanel();
        internal FlowLayoutPanel formatPanel     = new FlowLayoutPanel();
        internal FlowLayoutPanel trigInvHypPanel = new FlowLayoutPanel();
        internal FlowLayoutPanel trigDegRadPanel = new FlowLayoutPanel();
        /// <summary>
        /// Its range is 0 to 15 (Minimum stays at its default), so SetNumberOfDecimals throws
        /// ArgumentOutOfRangeException for a value outside it.
        /// </summary>
        NumericUpDown   decimalsUpDown = new NumericUpDown();
        // Everything below the input box: the option panels and the buttons.
        FlowLayoutPanel controlPanel   = new FlowLayoutPanel();

        /// <summary>
        /// Stays null until the constructor reaches new Calc(this); the handlers wired before that
        /// only dereference it when fired, so no control may raise its event earlier.
        /// </summary>
        internal Calc calc;

        /// <summary>
        /// ProcessDialogKey reads this to decide whether the Enter key needs handling by hand.
        /// </summary>
        internal SizePreset sizePreset = SizePreset.Full;
        internal Control[]  colorTargets;
        /// <summary>
        /// Parallel to colorTargets and colorTargetNames: true means the Colours item edits
        /// ForeColor, false BackColor. For example, index 1 is stackTextBox with false, so "Stack
        /// background" edits its BackColor.
        /// </summary>
        internal bool[]     targetForeColor = { true, false, true, false, false };

        // The toggles of the Options menu; their check marks hold the options.
        MenuItem alwaysOnTopItem   = new MenuItem("Always on &top");
        MenuItem showOnTaskbarItem = new MenuItem("Show on task&bar");
        MenuItem winXPStylesItem   = new MenuItem("Windows &XP styles");
        /// <summary>
        /// Has no property of its own; OnClosed reads its check mark.
        /// </summary>
        MenuItem saveSettingsItem  = new MenuItem("&Save settings on exit");
        /// <summary>
        /// Must have at least as many entries as colorTargets, in the same order, since the Colours
        /// loop indexes it by the target number.
        /// </summary>
        static readonly string[] colorTargetNames = { "Stack text", "Stack background", "Input text", "Input background", "Window background" };

        public MainForm() {
            Text = "Calculator";
            Font = new Font(FontFamily.GenericSansSerif, 9);

            stackTextBox.Multiline  = true;
            stackTextBox.ReadOnly   = true;
            stackTextBox.ScrollBars = ScrollBars.Vertical;
            stackTextBox.TextAlign  = HorizontalAlignment.Right;
            // Fill takes whatever space the bottom-docked controls leave.
            stackTextBox.Dock       = DockStyle.Fill;
            inputTextBox.TextAlign  = HorizontalAlignment.Right;
            inputTextBox.Dock       = DockStyle.Bottom;
            controlPanel.Dock       = DockStyle.Bottom;
            // AutoSize makes its height follow its content, and SetSizePreset adds that height to
            // the window.
            controlPanel.AutoSize   = true;

            // Labels are looked up by (int)op, so Calc.Op's values must run from 0 in the same
            // order as opLabels; an op without a label throws IndexOutOfRangeException here.
            foreach (Calc.Op op in Enum.GetValues(typeof(Calc.Op))) {
                Button button = new Button();
                button.Text = opLabels[(int)op];
                // The Tag lets code find a button by its op, as the tests' Press does.
                button.Tag  = op;
                button.Size = new Size(56, 28);
                // The foreach variable is fresh on each pass, so each handler runs its own op.
                button.Click += delegate { calc.ExecuteOp(op); };
                buttonPanel.Controls.Add(button);
                // AcceptButton makes the Enter key click this button while it is visible.
                if (op == Calc.Op.Enter) AcceptButton = button;
            }
            // With the default 3-pixel margin a button takes 62 by 34 pixels, so 434 fits 7 per
            // row and 170 fits 5 rows: exactly the 35 ops.
            buttonPanel.Size = new Size(434, 170);
            // Runs after the loop so the FlatStyle reaches every button.
            UseWinXPStyles = true;

            // The bases are listed explicitly, Hex to Bin, rather than in enum order; each lambda
            // casts the boxed Tag back to its enum.
            AddRadioButtons(numBasePanel, new object[] { Calc.Base.Hex, Calc.Base.Dec, Calc.Base.Oct, Calc.Base.Bin },
                            value => calc.CurrentBase = (Calc.Base)value);
            AddRadioButtons(trigInvHypPanel, Enum.GetValues(typeof(Calc.TrigMode)),
                            value => calc.currentTrigMode = (Calc.TrigMode)value);
            AddRadioButtons(trigDegRadPanel, Enum.GetValues(typeof(Calc.TrigAngleUnit)),
                            value => calc.currentTrigAngleUnit = (Calc.TrigAngleUnit)value);
            AddRadioButtons(formatPanel, Enum.GetValues(typeof(Calc.NumberStringFormats)),
                            value => calc.NumberStringFormat = (Calc.NumberStringFormats)value);
            decimalsUpDown.Maximum = 15;
            decimalsUpDown.Width   = 40;
            // ValueChanged fires only when Value really changes, so setting the same number again
            // does not reach Calc.
            decimalsUpDown.ValueChanged += delegate { calc.NumberOfDecimals = (int)decimalsUpDown.Value; };
            formatPanel.Controls.Add(decimalsUpDown);

            controlPanel.Controls.AddRange(new Control[] { numBasePanel, formatPanel, trigInvHypPanel, trigDegRadPanel, buttonPanel });
            // Windows Forms docks from the last added control to the first, so the status bar
            // takes the very bottom, then the control panel, then the input box, and the stack
            // box, added first, fills the rest; reordering this array moves them.
            Controls.AddRange(new Control[] { stackTextBox, inputTextBox, controlPanel, statusBar });
            colorTargets = new Control[] { stackTextBox, stackTextBox, inputTextBox, inputTextBox, this };

            MenuItem[] recallItems = { memRecall1, memRecall2, memRecall3, memRecall4, memRecall5,
                                       memRecall6, memRecall7, memRecall8, memRecall9, memRecall10 };
            MenuItem storeMenu  = new MenuItem("&Store");
            MenuItem recallMenu = new MenuItem("&Recall");
            for (int i = 0; i < recallItems.Length; i++) {
                // A copy per pass: the handlers would otherwise share i and all see 10 once the
                // loop ends.
                int position = i + 1;
                storeMenu.MenuItems.Add(position.ToString(), delegate { calc.MemoryStore(position); });
                recallItems[i].Click += delegate { calc.MemoryRecall(position); };
                recallMenu.MenuItems.Add(recallItems[i]);
            }

            alwaysOnTopItem.Click   += delegate { AlwaysOnTop    = !AlwaysOnTop; };
            showOnTaskbarItem.Click += delegate { ShowOnTaskbar  = !ShowOnTaskbar; };
            winXPStylesItem.Click   += delegate { UseWinXPStyles = !UseWinXPStyles; };
            saveSettingsItem.Click  += delegate { saveSettingsItem.Checked = !saveSettingsItem.Checked; };
            // The check marks start as a new form is: shown in the taskbar and not on top.
            saveSettingsItem.Checked = showOnTaskbarItem.Checked = true;
            MenuItem opacityMenu = new MenuItem("O&pacity");
            foreach (int percent in new int[] { 100, 90, 75, 50 })
                opacityMenu.MenuItems.Add(percent + " %", delegate { Opacity = percent / 100.0; });
            MenuItem sizeMenu = new MenuItem("Si&ze");
            foreach (SizePreset preset in Enum.GetValues(typeof(SizePreset)))
                sizeMenu.MenuItems.Add(preset.ToString(), delegate { SetSizePreset(preset); });
            MenuItem colorMenu = new MenuItem("&Colours");
            for (int i = 0; i < colorTargets.Length; i++) {
                // Copied for the same reason as position above.
                int target = i;
                colorMenu.MenuItems.Add(colorTargetNames[i], delegate { ChooseColor(target); });
            }

            // The tests reach items by position: Memory is menu 0 with Store, Recall, Save stack
            // and Clear at 0 to 3, and Options is menu 1 with the separators counted, so the save
            // toggle is item 8.
            Menu = new MainMenu(new MenuItem[] {
                new MenuItem("&Memory", new MenuItem[] {
                    storeMenu, recallMenu,
                    new MenuItem("Save s&tack", delegate { calc.MemorySaveStack(); }),
                    new MenuItem("&Clear", delegate { calc.MemoryClear(); }),
                }),
                new MenuItem("&Options", new MenuItem[] {
                    alwaysOnTopItem, showOnTaskbarItem, winXPStylesItem, new MenuItem("-"),
                    opacityMenu, sizeMenu, colorMenu, new MenuItem("-"), saveSettingsItem,
                }),
            });
            // Sizes the window before any settings are loaded; a loaded size replaces this one.
            SetSizePreset(SizePreset.Full);
            ActiveControl = inputTextBox;

            calc = new Calc(this);
            // Checking the matching button fires its handler, which writes the same value back
            // into Calc; nothing was checked before this.
            Check(numBasePanel,    calc.CurrentBase);
            Check(trigInvHypPanel, calc.currentTrigMode);
            Check(trigDegRadPanel, calc.currentTrigAngleUnit);
            // Goes through the controls so that they show Calc's values.
            SetNumberStringFormat(calc.NumberStringFormat);
            SetNumberOfDecimals(calc.NumberOfDecimals);
            // Runs last so the loaded values replace the defaults above instead of being
            // overwritten by them.
            Settings.LoadSettings(this);
        }

        protected override void OnClosed(EventArgs e) {
            // When unchecked, any earlier file is deleted, so the next start uses the defaults.
            if (saveSettingsItem.Checked)
                Settings.SaveSettings(this);
            else
                Settings.DeleteSettings();
            base.OnClosed(e);
        }

        // The compact preset hides the buttons, and a hidden AcceptButton can't be clicked, so
        // there the Enter key runs Enter itself.
        protected override bool ProcessDialogKey(Keys keyData) {
            // In the full preset the key falls through to base, which clicks the visible
            // AcceptButton.
            if (keyData == Keys.Enter && sizePreset != SizePreset.Full) {
                calc.ExecuteOp(Calc.Op.Enter);
                // True marks the key as handled, so base does not process it as well.
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        void ChooseColor(int target) {
            using (ColorDialog dialog = new ColorDialog()) {
                // The dialog opens on the colour the chosen entry edits now; on Cancel the method
                // returns and nothing changes.
                dialog.Color = targetForeColor[target] ? colorTargets[target].ForeColor : colorTargets[target].BackColor;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (targetForeColor[target])
                    colorTargets[target].ForeColor = dialog.Color;
                else
                    colorTargets[target].BackColor = dialog.Color;
            }
        }

        /// <summary>
        /// Windows Forms and its common dialogs, such as ColorDialog, need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main() {
            // Called before any window is created, so the controls draw with visual styles.
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }

        void AddRadioButtons(FlowLayoutPanel panel, Array values, Action<object> select) {
            panel.AutoSize     = true;
            // Keeps each option group on one row.
            panel.WrapContents = false;
            panel.BorderStyle  = BorderStyle.FixedSingle;
            foreach (object value in values) {
                RadioButton button = new RadioButton();
                button.Text     = value.ToString();
                button.Tag      = value;
                button.AutoSize = true;
                // Fires both for the button becoming checked and for the sibling it unchecks; only
                // the checked one calls select, so select runs once per change.
                button.CheckedChanged += delegate {
                    if (button.Checked) {
                        select(button.Tag);
                        // Focus goes back to the input box so typing continues after an option is
                        // picked.
                        inputTextBox.Focus();
                    }
                };
                panel.Controls.Add(button);
            }
        }

        internal static void Check(Panel panel, object value) {
            foreach (Control control in panel.Controls) {
                // The as cast skips other controls, such as the up-down in the format panel.
                RadioButton button = control as RadioButton;
                // Equals on a boxed enum matches only the same type and value; if nothing matches,
                // every button ends unchecked and select is not called.
                if (button != null) button.Checked = button.Tag.Equals(value);
            }
        }

        internal void SetNumberStringFormat(Calc.NumberStringFormats format) {
            // The radio button's handler sets calc.NumberStringFormat.
            Check(formatPanel, format);
        }

        internal void SetNumberOfDecimals(int decimals) {
            // The up-down's ValueChanged handler sets calc.NumberOfDecimals.
            decimalsUpDown.Value = decimals;
        }

        internal bool UseWinXPStyles {
            get { return winXPStylesItem.Checked; }
            set {
                winXPStylesItem.Checked = value;
                // Every control in buttonPanel must be a Button or this cast throws;
                // FlatStyle.System lets the system draw them with visual styles.
                foreach (Button button in buttonPanel.Controls)
                    button.FlatStyle = value ? FlatStyle.System : FlatStyle.Standard;
            }
        }

        internal bool AlwaysOnTop {
            get { return TopMost; }
            // The chained assignment keeps the menu check mark equal to the form property.
            set { TopMost = alwaysOnTopItem.Checked = value; }
        }

        internal bool ShowOnTaskbar {
            get { return ShowInTaskbar; }
            set { ShowInTaskbar = showOnTaskbarItem.Checked = value; }
        }

        internal void SetSizePreset(SizePreset preset) {
            sizePreset = preset;
            // Hiding controlPanel hides every option panel and button at once; the width 440 is
            // buttonPanel's 434 plus its 3-pixel margins on each side.
            controlPanel.Visible = preset == SizePreset.Full;
            // The stack gets 150 pixels; the full preset adds the panels below the input.
            ClientSize = new Size(440, 150 + inputTextBox.Height + statusBar.Height +
                                       (preset == SizePreset.Full ? controlPanel.Height : 0));
        }
    }
}
