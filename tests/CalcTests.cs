/*
 * Tests Calc through a real, shown MainForm. xUnit builds a new instance, and so a new window, for
 * every test and disposes it afterwards. Press clicks the operation button whose Tag is the op,
 * and Enter types each number and clicks the AcceptButton. Stack reads the display back bottom to
 * top as one space-separated string, and the assertions compare it, the input box, the status bar
 * and the Recall item texts with expected values. The assembly-wide setting runs the tests one at
 * a time, since they share windows and the process's current folder.
 */
using System;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calculator {
    // Drives the shown window as a person would: typing into the input box, clicking buttons.
    public class CalcTests : IDisposable {
        internal readonly MainForm form = new MainForm();

        /// <summary>
        /// Button.PerformClick clicks only a button that can be selected, which needs the window
        /// shown.
        /// </summary>
        public CalcTests() { form.Show(); }
        public void Dispose() { form.Dispose(); }

        internal void Press(Calc.Op op) {
            // If no button carries the op, nothing is clicked and the stack stays as it was.
            foreach (Button button in form.buttonPanel.Controls)
                if (op.Equals(button.Tag)) button.PerformClick();
        }

        internal void Enter(params string[] numbers) {
            foreach (string number in numbers) {
                // An empty string presses Enter with no input, which the first test shows
                // duplicates the top.
                form.inputTextBox.Text = number;
                ((Button)form.AcceptButton).PerformClick();
            }
        }

        /// <summary>
        /// An empty stack gives "".
        /// </summary>
        internal string Stack { get { return string.Join(" ", form.stackTextBox.Lines); } }

        [Fact]
        public void TypedNumbersAndEnterKey() {
            // "12" and "3.5" are pushed, then Enter with empty input pushes the top again, giving
            // "12 3.5 3.5" and an emptied input box.
            Enter("12", "3.5", "");
            Assert.Equal("12 3.5 3.5", Stack);
            Assert.Equal("", form.inputTextBox.Text);
        }

        [Fact]
        public void ConstantsPushPendingInputFirst() {
            // The pending 2 must be pushed before π, and π before e.
            form.inputTextBox.Text = "2";
            Press(Calc.Op.Pi);
            Press(Calc.Op.e);
            Assert.Equal("2 3.14159265358979 2.71828182845905", Stack);
        }

        [Theory]
        [InlineData(Calc.Op.Add, "7", "2", "9")]
        [InlineData(Calc.Op.Sub, "7", "2", "5")]
        [InlineData(Calc.Op.Mul, "7", "2", "14")]
        [InlineData(Calc.Op.Div, "7", "2", "3.5")]
        [InlineData(Calc.Op.Pow, "2", "10", "1024")]
        [InlineData(Calc.Op.XRoot, "16", "4", "2")]
        [InlineData(Calc.Op.And, "12.9", "10", "8")]
        [InlineData(Calc.Op.Or, "12", "3", "15")]
        [InlineData(Calc.Op.Xor, "12", "10", "6")]
        [InlineData(Calc.Op.Mod, "7", "3", "1")]
        [InlineData(Calc.Op.Mod, "7", "0.5", "NaN")]
        [InlineData(Calc.Op.ShiftL, "1", "4", "16")]
        [InlineData(Calc.Op.ShiftR, "16", "2", "4")]
        public void BinaryOperationsTakeTheInputOrTheStackAsSecondOperand(Calc.Op op, string x, string y, string result) {
            // The stack holds "1 x" and y is still in the input, so the op takes y as its second
            // operand; then x and y are both pushed and the op takes them from the stack. The 1
            // below proves exactly two operands are consumed, and Sub with 7 and 2 giving 5 shows
            // y is the right-hand operand.
            Enter("1", x);
            form.inputTextBox.Text = y;
            Press(op);
            Assert.Equal("1 " + result, Stack);
            Enter(x, y);
            Press(op);
            Assert.Equal("1 " + result + " " + result, Stack);
        }

        [Theory]
        [InlineData(Calc.Op.Neg, "3", "-3")]
        [InlineData(Calc.Op.Inv, "4", "0.25")]
        [InlineData(Calc.Op.Sqr, "3", "9")]
        [InlineData(Calc.Op.SqRt, "16", "4")]
        [InlineData(Calc.Op.Log2, "8", "3")]
        [InlineData(Calc.Op.Log, "1000", "3")]
        [InlineData(Calc.Op.Ln, "1", "0")]
        [InlineData(Calc.Op.TwoPow, "3", "8")]
        [InlineData(Calc.Op.TenPow, "2", "100")]
        [InlineData(Calc.Op.ePow, "0", "1")]
        [InlineData(Calc.Op.Factorial, "4.7", "24")]
        public void UnaryOperationsTakeTheInputOrTheTopOfTheStack(Calc.Op op, string x, string result) {
            // The first press works on the pending x; the second on x pushed onto the stack.
            // Factorial of 4.7 giving 24 and And of 12.9 and 10 giving 8 show fractions are
            // dropped first.
            Enter("1");
            form.inputTextBox.Text = x;
            Press(op);
            Enter(x);
            Press(op);
            Assert.Equal("1 " + result + " " + result, Stack);
        }

        [Theory]
        [InlineData(Calc.TrigMode.Normal, Calc.TrigAngleUnit.Deg, Calc.Op.Sin, "30", "0.5")]
        [InlineData(Calc.TrigMode.Normal, Calc.TrigAngleUnit.Rad, Calc.Op.Cos, "3.14159265358979", "-1")]
        [InlineData(Calc.TrigMode.Inv, Calc.TrigAngleUnit.Deg, Calc.Op.Tan, "1", "45")]
        [InlineData(Calc.TrigMode.Inv, Calc.TrigAngleUnit.Rad, Calc.Op.Cos, "-1", "3.14159265358979")]
        [InlineData(Calc.TrigMode.Hyp, Calc.TrigAngleUnit.Deg, Calc.Op.Sin, "1", "1.1752011936438")]
        public void TrigonometryFollowsModeAndAngleUnit(Calc.TrigMode mode, Calc.TrigAngleUnit unit, Calc.Op op, string x, string result) {
            // Check fires the radio buttons' handlers, which set Calc's mode and unit; Hyp with
            // Sin on 1 expects sinh(1) even in degrees.
            MainForm.Check(form.trigInvHypPanel, mode);
            MainForm.Check(form.trigDegRadPanel, unit);
            form.inputTextBox.Text = x;
            Press(op);
            Assert.Equal(result, Stack);
        }

        [Fact]
        public void StackCommands() {
            // With 1 2 3, Swap gives 1 3 2. R↑ moves the bottom 1 into the input, and R↓ puts the
            // input 1 at the bottom and the top 2 into the input.
            Enter("1", "2", "3");
            Press(Calc.Op.Swap);
            Assert.Equal("1 3 2", Stack);
            Press(Calc.Op.RotateStackUp);
            Assert.Equal("3 2", Stack);
            Assert.Equal("1", form.inputTextBox.Text);
            Press(Calc.Op.RotateStackDown);
            Assert.Equal("1 3", Stack);
            Assert.Equal("2", form.inputTextBox.Text);
            // The two Clr presses remove the pending 2 and the top 3.
            Press(Calc.Op.Clr);
            Press(Calc.Op.Clr);
            Assert.Equal("1", Stack);
            Assert.Equal("", form.inputTextBox.Text);
            form.inputTextBox.Text = "5";
            // ClrAll empties both the stack and the pending input.
            Press(Calc.Op.ClrAll);
            Assert.Equal("", Stack + form.inputTextBox.Text);
        }

        [Fact]
        public void UndoTwiceRedoes() {
            Enter("2", "3");
            Press(Calc.Op.Add);
            // The first Undo restores the operands, and the second undoes that undo.
            Press(Calc.Op.Undo);
            Assert.Equal("2 3", Stack);
            Press(Calc.Op.Undo);
            Assert.Equal("5", Stack);
        }

        [Fact]
        public void BaseChangeRedisplaysStackAndReadsPendingInputInOldBase() {
            // 0.75 is 12/16, so hex shows 2.c. The pending "1.8" is read in the old base, hex, as
            // 1.5 before the switch to binary shows it as 1.1.
            Enter("255", "2.75");
            MainForm.Check(form.numBasePanel, Calc.Base.Hex);
            Assert.Equal("ff 2.c", Stack);
            form.inputTextBox.Text = "1.8";
            MainForm.Check(form.numBasePanel, Calc.Base.Bin);
            Assert.Equal("11111111 10.11 1.1", Stack);
            MainForm.Check(form.numBasePanel, Calc.Base.Dec);
            Assert.Equal("255 2.75 1.5", Stack);
        }

        [Fact]
        public void NegativeNumbersShownInHexAreReadBack() {
            Enter("-255", "-2.75");
            MainForm.Check(form.numBasePanel, Calc.Base.Hex);
            // R↓ moves the top into the empty input as "-2.c"; pushing it back and switching to
            // decimal must give -2.75 again.
            Press(Calc.Op.RotateStackDown);
            Assert.Equal("-2.c", form.inputTextBox.Text);
            Press(Calc.Op.Enter);
            MainForm.Check(form.numBasePanel, Calc.Base.Dec);
            Assert.Equal("-255 -2.75", Stack);
        }

        [Fact]
        public void DisplayFormatsUseTheNumberOfDecimals() {
            Enter("1234.5678");
            // Three decimals apply to Scientific, GroupedDigits and FixedDecimal; Auto shows the
            // full 1234.5678.
            form.SetNumberOfDecimals(3);
            MainForm.Check(form.formatPanel, Calc.NumberStringFormats.Scientific);
            Assert.Equal("1.235E+003", Stack);
            MainForm.Check(form.formatPanel, Calc.NumberStringFormats.GroupedDigits);
            Assert.Equal("1,234.568", Stack);
            MainForm.Check(form.formatPanel, Calc.NumberStringFormats.FixedDecimal);
            Assert.Equal("1234.568", Stack);
            MainForm.Check(form.formatPanel, Calc.NumberStringFormats.Auto);
            Assert.Equal("1234.5678", Stack);
        }

        /// <summary>
        /// Menu 0 is Memory.
        /// </summary>
        MenuItem MemoryMenu(int index) { return form.Menu.MenuItems[0].MenuItems[index]; }

        [Fact]
        public void MemoryStoresInputOrTopOfStackAndRecallsInCurrentBase() {
            Enter("255");
            form.inputTextBox.Text = "7";
            // Store 1 takes the pending 7 rather than the top; after Clr empties the input, Store
            // 10 takes the top 255, which the Recall item shows in the current base.
            MemoryMenu(0).MenuItems[0].PerformClick();
            Press(Calc.Op.Clr);
            MemoryMenu(0).MenuItems[9].PerformClick();
            Assert.Equal("7", form.memRecall1.Text);
            MainForm.Check(form.numBasePanel, Calc.Base.Hex);
            Assert.Equal("ff", form.memRecall10.Text);
            form.memRecall10.PerformClick();
            Assert.Equal("ff", form.inputTextBox.Text);
        }

        [Fact]
        public void MemorySaveStackKeepsTheTopTenAndClearZeroes() {
            Enter("1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12");
            // Save stack fills the ten slots from the top ten values, 3 to 12, the deepest in slot
            // 1.
            MemoryMenu(2).PerformClick();
            Assert.Equal("3", form.memRecall1.Text);
            Assert.Equal("12", form.memRecall10.Text);
            Press(Calc.Op.ClrAll);
            Enter("1");
            // Slots deeper than the stack get 0, and Clear sets them all to 0.
            MemoryMenu(2).PerformClick();
            Assert.Equal("1 0", form.memRecall1.Text + " " + form.memRecall2.Text);
            MemoryMenu(3).PerformClick();
            Assert.Equal("0", form.memRecall1.Text);
        }

        [Fact]
        public void MemoryStoreWithNothingToStoreSaysSo() {
            // A fresh window has neither input nor stack.
            MemoryMenu(0).MenuItems[0].PerformClick();
            Assert.Equal("No data to store", form.statusBar.Text);
        }

        [Fact]
        public void TooFewOperandsLeaveTheStackAndSayInvalidOperation() {
            Enter("5");
            // Add with one operand only sets the status; Swap also leaves "5". The single Undo
            // goes back to before the Enter, so the failed ops left nothing to undo, and the next
            // op clears the status.
            Press(Calc.Op.Add);
            Assert.Equal("Invalid operation", form.statusBar.Text);
            Press(Calc.Op.Swap);
            Assert.Equal("5", Stack);
            Press(Calc.Op.Undo);
            Assert.Equal("", Stack);
            Assert.Equal("", form.statusBar.Text);
        }
    }
}
