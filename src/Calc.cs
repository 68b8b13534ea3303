/*
 * Runs the stack-based (RPN) engine behind the calculator window. Numbers are kept as doubles in a
 * Stack whose bottom entry is index 0, while the form's stack text box shows one line per entry in
 * the current base and the input text box holds the number being typed. ExecuteOp sorts an Op by
 * its enum range and hands it to a constant, command, unary or binary handler. Each changing
 * handler takes a SaveState snapshot so one Undo can swap back the prior stack and input, reads
 * any pending input through ConvToNumber, edits the stack and its display lines together, and ends
 * with Restore. Ten memory registers are shown through the parent form's recall menu items, which
 * UpdateMemoryMenu refreshes.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Globalization;

namespace Calculator {
    public class Calc {
        public enum Base { Hex = 16, Dec = 10, Oct = 8, Bin = 2, }
        public enum NumberStringFormats { Auto=0, Scientific=1, GroupedDigits=2, FixedDecimal=3 }
        public enum TrigMode { Normal = 0, Inv = 1, Hyp = 2 }; // Normal, Inverse and Hyperbolic
        public enum TrigAngleUnit { Deg = 0, Rad = 1 }; // Degrees and Radians


        /// <summary>
        /// Read by ToRad and FromRad: Normal trig takes its argument in this unit and Inv trig
        /// returns its result in it, while Hyp ignores it.
        /// </summary>
        internal TrigAngleUnit currentTrigAngleUnit;
        internal TrigMode currentTrigMode;

        public enum OpType { Constant, Command, UnaryOp, BinaryOp }

        /// <summary>
        /// Classifies an op purely by its numeric position in Op, so the enum order below is part
        /// of the contract. For example, Swap (4) is past e (1) but not past ClrAll (8), hence
        /// Command. A new op must be inserted inside the right group, or these bounds moved, or it
        /// reaches the wrong handler.
        /// </summary>
        static public OpType GetType(Op op)
        {
            if (op <= Op.e) return OpType.Constant;
            if (op <= Op.ClrAll) return OpType.Command;
            if (op <= Op.Factorial) return OpType.UnaryOp;
            return OpType.BinaryOp;
        }

        public enum Op {
            Pi = 0, e, // Constants
            Enter, Undo, Swap, RotateStackUp, RotateStackDown, Clr, ClrAll, // Commands
            Neg, Inv, Sqr, SqRt, Sin, Cos, Tan, Log2, Log, Ln, // Unary operations
            TwoPow, TenPow, ePow, Factorial, // Unary operations
            Add, Sub, Mul, Div, Pow, XRoot, And, Or, Xor, Mod, ShiftL, ShiftR, // Binary operations
        }


        public int nStackEntries { get { return(stack.Count); } }


        private Base currentBase = Base.Dec;
        /// <summary>
        /// Any pending input is pushed first, parsed in the old base, since its digits would mean
        /// something else in the new one. The stack is then redrawn and the input length cap set (0
        /// for Dec, which a TextBox treats as no limit). The saved undo input is dropped because it
        /// is text in the old base, and the memory labels are redrawn. Setting the same base does
        /// nothing.
        /// </summary>
        public Base CurrentBase {
            get { return currentBase; } 
            set {
                if (value != currentBase) {
                    if (inputTextBox.Text.Length > 0) {
                        double x = ConvToNumber(inputTextBox.Text, currentBase);
                        PushEntry(x);
                        inputTextBox.Clear();
                    }
                    currentBase = value;
                    UpdateStackTextBox();
                    inputTextBox.MaxLength = MaxDisplayedDigits(currentBase);
                    undoInputString = "";
                    UpdateMemoryMenu();
                }
            }
        }

        /// <summary>
        /// Callers check nStackEntries first, as an empty list has no last element to read.
        /// </summary>
        public double lastEntry { get { return(stack.Peek()); }}

        private NumberStringFormats numberStringFormat = NumberStringFormats.Auto;

        public NumberStringFormats NumberStringFormat {
            get { return numberStringFormat; }
            set {
                numberStringFormat = value;
                UpdateStackTextBox();
                UpdateMemoryMenu();
            }
        }

        /// <summary>
        /// Kept in numberFormatInfo, so it sets the digit count of the Scientific format and also
        /// of the N and F formats, which take NumberDecimalDigits from that provider.
        /// </summary>
        public int NumberOfDecimals {
            get { return numberFormatInfo.NumberDecimalDigits; }
            set {
                numberFormatInfo.NumberDecimalDigits = value;
                UpdateStackTextBox();
                UpdateMemoryMenu();
            }
        }

        /// <summary>
        /// Index 0 is the bottom of the stack and Count-1 is the top.
        /// </summary>
        public class Stack {
            /// <summary>
            /// Elements are stored boxed in an ArrayList, so each read unboxes back to double.
            /// </summary>
            public double this[int index] { get { return((double)elements[index]); }}
            public int    Count           { get { return(elements.Count);          }}
            ArrayList     elements = new ArrayList();
            public void   Push        (double element) { elements.Add(element); }
            /// <summary>
            /// Pop and Peek read index Count-1, so on an empty stack they throw from the ArrayList
            /// indexer.
            /// </summary>
            public double Pop         ()               { double x = (double) elements[Count-1]; elements.RemoveAt(Count-1); return x; }
            public double Peek        ()               { return((double)elements[elements.Count-1]); }
            /// <summary>
            /// AddBottom and RemoveBottom shift every element; they serve the rotate commands.
            /// </summary>
            public void   AddBottom   (double element) { elements.Insert(0, element); }
            public double RemoveBottom()               { double x = (double) elements[0]; elements.RemoveAt(0); return x; }
            public void   Clear       ()               { elements.Clear(); }
            /// <summary>
            /// The copied list holds doubles, which are immutable values, so later pushes and pops
            /// on either stack leave the other unchanged; SaveState relies on this for its undo
            /// snapshot.
            /// </summary>
            public Stack  Clone       ()               { Stack result = new Stack(); result.elements = (ArrayList)elements.Clone(); return result; }
        }
        Stack stack = new Stack();
        /// <summary>
        /// Snapshot of stack from the last SaveState; ExecuteUndo swaps it with stack rather than
        /// copying.
        /// </summary>
        Stack undoStack = new Stack();
        /// <summary>
        /// Input text that belongs with undoStack and is swapped along with it.
        /// </summary>
        string undoInputString = "";
        
        /// <summary>
        /// Indexed 0 to 9 here but addressed 1 to 10 by MemoryStore and MemoryRecall.
        /// </summary>
        internal double[] memory = new double[10];

        TextBox     stackTextBox;
        TextBox     inputTextBox;
        StatusBar   statusBar;

        internal readonly NumberFormatInfo numberFormatInfo;

        MainForm parent;
        public Calc(MainForm parent) {
            this.parent = parent;
            stackTextBox = parent.stackTextBox;
            inputTextBox = parent.inputTextBox;
            statusBar    = parent.statusBar;
            // A fixed en-US culture with no user overrides keeps the decimal point and group
            // separator the same on every system, for both parsing and display.
            numberFormatInfo = new CultureInfo("en-US", false).NumberFormat;

            for(int i=0; i < memory.Length; i++) memory[i] = 0;
            UpdateMemoryMenu();
        }

        /// <summary>
        /// Command ops get a second switch because each one has its own handler.
        /// </summary>
        internal void ExecuteOp(Op op) {
            switch (GetType(op))  {
            case OpType.Constant : ExecuteConstButton (           op); break;
            case OpType.UnaryOp  : ExecuteUnaryOperation  (       op); break;
            case OpType.BinaryOp : ExecuteBinaryOperation (       op); break;
            case OpType.Command  : 
                switch (op) {
                case Op.Enter         : ExecuteEnter         (); break;
                case Op.Undo          : ExecuteUndo          (); break;
                case Op.Swap          : ExecuteSwap          (); break;
                case Op.RotateStackUp : ExecuteRotateStackUp (); break;
                case Op.RotateStackDown: ExecuteRotateStackDown(); break;
                case Op.Clr           : ExecuteClr           (); break;
                case Op.ClrAll        : ExecuteClrAll        (); break;
                }
                break;
            default              : throw new ArgumentException("Unvalid operation."); 
            }
        }
        
        
        /// <summary>
        /// Cap on typed digits per base, also used by ConvToString to limit fraction digits; 0 for
        /// Dec means no cap when set as a TextBox MaxLength.
        /// </summary>
        private int MaxDisplayedDigits(Base numBase) {
            switch (numBase) {
            case Base.Hex : return 14;
            case Base.Dec : return  0;
            case Base.Oct : return 19;
            case Base.Bin : return 53;
            default : throw new ArgumentException();
            }
        }

        /// <summary>
        /// Decimal text goes straight to double.Parse with the en-US format; other bases are split
        /// at the point and each part is parsed as a long. Bad text yields NaN and a too-long
        /// integer part yields +Infinity (or -Infinity after a leading minus), so callers get a
        /// value instead of an exception.
        /// </summary>
        private double ConvToNumber(string numString, Base fromBase) {
            try {
                if (fromBase == Base.Dec) {
                    return double.Parse(numString, numberFormatInfo);
                }
                
                // Convert.ToInt64 takes no minus sign outside base 10, so the sign that ConvToString
                // writes for a negative value is taken off here and the value negated.
                if (numString.StartsWith("-")) return -ConvToNumber(numString.Substring(1), fromBase);

                int dotIndex = numString.IndexOf('.');

                if (dotIndex < 0) {
                    return Convert.ToInt64(numString, (int)fromBase);
                }

                // A leading point, as in hex ".8", becomes "0.8" so the integer part is not empty.
                if (dotIndex == 0) {
                    numString = '0' + numString;
                    dotIndex = 1;
                }

                string intPart  = numString.Substring(0, dotIndex);
                // Fraction digits past the 13th are dropped.
                string fracPart = numString.Substring(dotIndex + 1, Math.Min(numString.Length - dotIndex - 1, 13));
                
                // "5." leaves an empty fraction, which would not parse, so only the integer part
                // is used.
                if (fracPart.Length == 0) {
                    return Convert.ToInt64(intPart, (int)fromBase);
                }
                
                // The fraction is read as a whole number and scaled down: hex "A.8" gives 10 +
                // 8/16^1 = 10.5, and octal "1.04" gives 1 + 4/8^2 = 1.0625.
                return Convert.ToInt64(intPart,  (int)fromBase) +
                       Convert.ToInt64(fracPart, (int)fromBase) / Math.Pow((int)fromBase, fracPart.Length);
            }
            catch (OverflowException) { return double.PositiveInfinity; }
            catch (FormatException  ) { return double.NaN; }
            catch (ArgumentException) { return double.NaN; }
        }

        /// <summary>
        /// Decimal output uses the selected NumberStringFormat. Other bases write the integer part
        /// with Convert.ToString and build the fraction digits by hand. The sign is removed first
        /// so the digits are those of the magnitude, and ConvToNumber reads the result back by
        /// stripping the '-'.
        /// </summary>
        private string ConvToString(double d, Base toBase) {
            if (toBase == Base.Dec) {
                switch (numberStringFormat) {
                case NumberStringFormats.Auto:
                    return d.ToString("G", numberFormatInfo);
                case NumberStringFormats.Scientific:
                    return d.ToString("E" + NumberOfDecimals, numberFormatInfo);
                case NumberStringFormats.GroupedDigits:
                    return d.ToString("N", numberFormatInfo);
                case NumberStringFormats.FixedDecimal:
                    return d.ToString("F", numberFormatInfo);
                default:
                    throw new ArgumentException("Unvalid operation.");
                }
            }

            bool sign = false;
            if (d < 0) {
                d    = -d;
                sign = true;
            }
            
            // The cast truncates toward zero, splitting d into the integer part n and the fraction
            // frac.
            long n = (long)d;
            StringBuilder str = new StringBuilder();
            if (sign)
                str.Append('-');

            str.Append(Convert.ToString(n, (int)toBase));

            double frac = d - n;
            if (frac == 0) return(str.ToString());

            // When the integer digits plus the point already reach the base's digit cap, the
            // fraction is left off.
            if (str.Length+1 >= MaxDisplayedDigits(toBase)) return(str.ToString());
        
            // zeroes counts the digits right after the point that are 0. For binary 0.25,
            // -log2(0.25) is exactly 2, and since 0.25 is binary 0.01 the exact case is lowered to
            // 1. For 0.1, -log2(0.1) ≈ 3.32 gives 3, matching 0.0001100….
            double log = -Math.Log(frac, (int)toBase);
            int zeroes = (int)log;
            if (zeroes == log) zeroes--;
            string fracStr = Convert.ToString((long)(frac * Math.Pow(16,15) * Math.Pow((int)toBase, zeroes)), (int)toBase);
        
            str.Append('.');
            for(int i = 0; i < zeroes; i++)
                str.Append('0');

            // The fraction is cut to the digit cap and its trailing zeros are trimmed, so hex 0.5
            // shows as 0.8 and not as 0.8 followed by a run of zeros.
            int maxlen = Math.Min(MaxDisplayedDigits(toBase), fracStr.Length);
            
            while (fracStr[maxlen-1] == '0')
                maxlen--;

            str.Append(fracStr, 0, maxlen);

            return(str.ToString());
        }

        private string ConvBase(string numString, Base fromBase, Base toBase) { return ConvToString(ConvToNumber(numString, fromBase), toBase); }
        
        /// <summary>
        /// Position is 1 to 10. The typed input is stored if there is any, otherwise the top of the
        /// stack, and neither is changed. Only this register's menu label is redrawn. With an empty
        /// stack and empty input it sets a status message and stores nothing.
        /// </summary>
        internal void MemoryStore (int position) { 
            if (inputTextBox.Text.Length == 0)
            {
                if (nStackEntries == 0)
                {
                    statusBar.Text = "No data to store";
                    return;
                }
                memory[position-1] = lastEntry;
            }
            else
            {
                memory[position-1] = ConvToNumber(inputTextBox.Text, currentBase);
            }

            string displayStr = ConvToString(memory[position-1], currentBase);
            switch (position) {
            case 1 : parent.memRecall1.Text	 = displayStr; break;
            case 2 : parent.memRecall2.Text	 = displayStr; break;
            case 3 : parent.memRecall3.Text	 = displayStr; break;
            case 4 : parent.memRecall4.Text	 = displayStr; break;
            case 5 : parent.memRecall5.Text	 = displayStr; break;
            case 6 : parent.memRecall6.Text	 = displayStr; break;
            case 7 : parent.memRecall7.Text	 = displayStr; break;
            case 8 : parent.memRecall8.Text	 = displayStr; break;
            case 9 : parent.memRecall9.Text	 = displayStr; break;
            case 10: parent.memRecall10.Text = displayStr; break;
            }
        }
        /// <summary>
        /// Recall replaces the input text rather than pushing, so the value can still be edited or
        /// used as an operand.
        /// </summary>
        internal void MemoryRecall(int position) { inputTextBox.Text = ConvToString(memory[position-1], currentBase); }

        /// <summary>
        /// Copies the top ten entries, oldest first, and zeroes the rest. With 12 entries the
        /// offset is 2, so memory[0..9] take stack[2..11]; with 3 entries memory[0..2] take
        /// stack[0..2] and memory[3..9] become 0.
        /// </summary>
        internal void MemorySaveStack() {
            int countToStore = Math.Min(nStackEntries, memory.Length);
            int offset = nStackEntries - countToStore;
            for (int i = 0; i < countToStore; i++)
                memory[i] = stack[offset+i];

            for (int i = countToStore; i < memory.Length; i++)
                memory[i] = 0.0;
            
            UpdateMemoryMenu();
        }

        internal void UpdateMemoryMenu() {
            // Layout is suspended so the ten label changes don't each relayout the form.
            parent.SuspendLayout();
            parent.memRecall1.Text	= ConvToString(memory[0], currentBase);
            parent.memRecall2.Text	= ConvToString(memory[1], currentBase);
            parent.memRecall3.Text	= ConvToString(memory[2], currentBase);
            parent.memRecall4.Text	= ConvToString(memory[3], currentBase);
            parent.memRecall5.Text	= ConvToString(memory[4], currentBase);
            parent.memRecall6.Text	= ConvToString(memory[5], currentBase);
            parent.memRecall7.Text	= ConvToString(memory[6], currentBase);
            parent.memRecall8.Text	= ConvToString(memory[7], currentBase);
            parent.memRecall9.Text	= ConvToString(memory[8], currentBase);
            parent.memRecall10.Text	= ConvToString(memory[9], currentBase);
            parent.ResumeLayout();
        }

        internal void MemoryClear() {
            for (int i=0; i < memory.Length; i++)
                memory[i] = 0;

            UpdateMemoryMenu();
        }

        /// <summary>
        /// Rebuilds every line from the numbers, bottom first; this is how a base or format change
        /// reaches entries already shown.
        /// </summary>
        private void UpdateStackTextBox() {
            string[] lines = new string[stack.Count];
            for (int i=0; i<stack.Count; i++)
                lines[i] = ConvToString(stack[i], currentBase);

            stackTextBox.Lines = lines;
            Restore();
        }

        /// <summary>
        /// Appends one display line without rebuilding the rest; the first entry gets no line
        /// break, so the box never starts with an empty line.
        /// </summary>
        private void PushEntry(double entry) {
            if (stack.Count == 0)
                stackTextBox.Text += ConvToString(entry, currentBase);
            else
                stackTextBox.Text += "\r\n" + ConvToString(entry, currentBase);

            stack.Push(entry);
        }

        /// <summary>
        /// Keeps the stack and the display in step by overwriting only the last line; needs at
        /// least one entry.
        /// </summary>
        private void ReplaceEntry(double entry) {
            stack.Pop();
            stack.Push(entry);
            string[] lines = stackTextBox.Lines;
            lines[lines.Length-1] = ConvToString(entry, currentBase);
            stackTextBox.Lines = lines;
        }

        private void Replace2Entries(double entry) {
            stack.Pop();
            stack.Pop();
            stack.Push(entry);
            string[] lines = stackTextBox.Lines;
            string[] newLines = new string[lines.Length -1];
            Array.Copy(lines, 0, newLines, 0, newLines.Length - 1);
            newLines[newLines.Length - 1] = ConvToString(entry, currentBase);
            stackTextBox.Lines = newLines;
        }

        /// <summary>
        /// Swaps rather than copies, so a second Undo brings back the state the first one replaced.
        /// Each SaveState replaces the snapshot, which gives one level of undo. Memory is not in
        /// the snapshot; only its labels are redrawn.
        /// </summary>
        private void ExecuteUndo() {
            Stack tmpStack = stack;
            stack = undoStack;
            undoStack = tmpStack;

            string tmpString = inputTextBox.Text;
            inputTextBox.Text = undoInputString;
            undoInputString = tmpString;

            UpdateStackTextBox();
            UpdateMemoryMenu();
            Restore();
        }

        /// <summary>
        /// Each changing command calls this before it edits anything and after any validity check,
        /// so a refused op keeps the earlier snapshot.
        /// </summary>
        private void SaveState() {
            undoInputString = inputTextBox.Text;
            undoStack = stack.Clone();
        }
        
        /// <summary>
        /// Clears any status text and scrolls the stack box to its caret. It then puts the caret at
        /// the end of the input and focus back there, so typing continues.
        /// </summary>
        private void Restore() {
            if (statusBar.Text.Length > 0)
                statusBar.Text = "";
            stackTextBox.Focus();
            stackTextBox.ScrollToCaret();
            inputTextBox.Select(inputTextBox.Text.Length, 0);
            inputTextBox.Focus();
        }

        /// <summary>
        /// Unlike Restore, this leaves the message in the status bar until the next Restore clears
        /// it.
        /// </summary>
        private void OperationInvalid() {
            statusBar.Text = "Invalid operation";
            stackTextBox.Focus();
            stackTextBox.ScrollToCaret();
            inputTextBox.Focus();
        }

        /// <summary>
        /// With typed input, parses and pushes it. With no input it duplicates the top entry, and
        /// on an empty stack it does nothing beyond taking the snapshot.
        /// </summary>
        private void ExecuteEnter() {
            SaveState();

            string str = inputTextBox.Text;
            if (str.Length == 0) {
                if (nStackEntries > 0) PushEntry(lastEntry);
            } else {
                double x  = ConvToNumber(str, currentBase);
                PushEntry(x);
                inputTextBox.Clear();
            }
            Restore();
        }

        private void ExecuteSwap() {
            string str = inputTextBox.Text;
            // Needs two operands in total: two stack entries, or one entry plus the typed input,
            // which is pushed first and becomes the top. For example, stack [3] with input 5 gives
            // [5, 3].
            if (nStackEntries < 2 - (str.Length == 0 ? 0 : 1)) {
                OperationInvalid();
                return;
            }

            SaveState();

            if (str.Length > 0) {
                double x = ConvToNumber(str, currentBase);
                PushEntry(x);
                inputTextBox.Clear();
            }

            double x2 = stack[stack.Count-2];
            double x1 = stack[stack.Count-1];
            stack.Pop();
            stack.Pop();
            stack.Push(x1);
            stack.Push(x2);

            // Only the last two display lines change, so they are overwritten in place.
            string[] lines = stackTextBox.Lines;
            lines[lines.Length-2] = ConvToString(x1, currentBase);
            lines[lines.Length-1] = ConvToString(x2, currentBase);
            stackTextBox.Lines = lines;
            Restore();
        }

        /// <summary>
        /// Any input is parsed and pushed to the top, then the bottom entry moves out into the
        /// input box: [1,2,3] with input 4 leaves [2,3,4] and input 1. The display is rebuilt
        /// because the stack was edited directly. An empty stack leaves the input untouched.
        /// </summary>
        private void ExecuteRotateStackUp() {
            SaveState();
            if (stack.Count > 0) {
                if (inputTextBox.Text.Length > 0) {
                    double x = ConvToNumber(inputTextBox.Text, currentBase);
                    stack.Push(x);
                }
                inputTextBox.Text = ConvToString(stack[0], currentBase);
                stack.RemoveBottom();
                UpdateStackTextBox();
            }
            Restore();
        }

        /// <summary>
        /// The mirror of rotate up: the input goes to the bottom and the top entry moves into the
        /// input, so [1,2,3] with input 4 leaves [4,1,2] and input 3.
        /// </summary>
        private void ExecuteRotateStackDown() {
            SaveState();
            if (stack.Count > 0) {
                if (inputTextBox.Text.Length > 0) {
                    double x = ConvToNumber(inputTextBox.Text, currentBase);
                    stack.AddBottom(x);
                }
                inputTextBox.Text = ConvToString(stack.Pop(), currentBase);
                UpdateStackTextBox();
            }
            Restore();
        }

        /// <summary>
        /// Clears the typed input if there is any; otherwise drops the top entry and the last
        /// display line. One press never does both.
        /// </summary>
        private void ExecuteClr() {
            SaveState();
            if (inputTextBox.Text.Length > 0) {
                inputTextBox.Clear();
            }
            else if (nStackEntries > 0) {
                stack.Pop();
                string[] lines = stackTextBox.Lines;
                string[] newLines = new string[lines.Length - 1];
                Array.Copy(lines, 0, newLines, 0, lines.Length - 1);
                stackTextBox.Lines = newLines;
            }
            Restore();
        }

        /// <summary>
        /// Clears the input and the stack but keeps the memory registers; Undo can bring the stack
        /// back.
        /// </summary>
        private void ExecuteClrAll() {
            SaveState();
            inputTextBox.Clear();
            stackTextBox.Clear();
            stack.Clear();
            Restore();
        }

        /// <summary>
        /// Pushes any typed input first so it isn't lost, then the constant on top.
        /// </summary>
        private void ExecuteConstButton(Op c) {
            SaveState();

            double z = 0.0;

            string str = inputTextBox.Text;
            if (str.Length > 0) {
                PushEntry(ConvToNumber(str, currentBase));
                inputTextBox.Clear();
            }
            switch (c) {
            case Op.e : 
                z = Math.E; break;
            case Op.Pi:
                z = Math.PI; break;
            default:
                throw new Exception("Unexpected operation");
            }

            PushEntry(z);

            Restore();
        }

        /// <summary>
        /// Converts an angle from the selected unit to radians for the Normal trig functions;
        /// FromRad converts Inv results back.
        /// </summary>
        private double ToRad(double x)
        {
            if (currentTrigAngleUnit == TrigAngleUnit.Rad)
                return x;
            else
                return x * Math.PI / 180; 
        }

        private double FromRad(double radians)
        {
            if (currentTrigAngleUnit == TrigAngleUnit.Rad)
                return radians;
            else
                return radians * 180.0 / Math.PI;
        }

        private void ExecuteUnaryOperation(Op unOp) {
            string str = inputTextBox.Text;
            // The operand comes from the stack when the input is empty; otherwise the input is the
            // operand.
            int nStackOperands = str.Length == 0?1:0;

            if (nStackEntries < nStackOperands) {
                OperationInvalid();
                return;
            }

            SaveState();

            // A stack operand is read, not popped, and ReplaceEntry later overwrites it with the
            // result. A typed operand leaves the stack alone and the result is pushed. For
            // example, input 4 with Sqr pushes 16, and a top of 9 with empty input and SqRt turns
            // 9 into 3.
            double op = (nStackOperands == 1) ? lastEntry : ConvToNumber(str, currentBase);
            double result;

            switch (unOp) {
            case Op.Inv: result = 1/op; break;
            case Op.Neg: result = -op; break;
            case Op.Sqr: result = op*op; break;
            case Op.SqRt: result = Math.Sqrt(op); break;
            case Op.Log2: result = Math.Log(op, 2); break;
            case Op.Log: result = Math.Log10(op); break;
            case Op.Ln: result = Math.Log(op); break;
            // In Deg mode, Normal Sin of 30 computes Math.Sin(0.5236) = 0.5, and Inv Sin of 0.5
            // gives 0.5236 rad, which is turned back into 30. Hyp functions use the value
            // unconverted.
            case Op.Sin: result = currentTrigMode == TrigMode.Normal ? Math.Sin(ToRad(op)) : 
                                  currentTrigMode == TrigMode.Inv    ? FromRad(Math.Asin(op))  : Math.Sinh(op); break;
            case Op.Cos: result = currentTrigMode == TrigMode.Normal ? Math.Cos(ToRad(op)) : 
                                  currentTrigMode == TrigMode.Inv    ? FromRad(Math.Acos(op))  : Math.Cosh(op); break;
            case Op.Tan: result = currentTrigMode == TrigMode.Normal ? Math.Tan(ToRad(op)) :
                                  currentTrigMode == TrigMode.Inv    ? FromRad(Math.Atan(op))  : Math.Tanh(op); break;
            case Op.TwoPow: result = Math.Pow(2, op); break;
            case Op.TenPow: result = Math.Pow(10, op); break;
            case Op.ePow: result = Math.Exp(op); break;
            // The operand is truncated to int, so fractions are dropped.
            case Op.Factorial: result = Factorial((int)op); break;
            default : throw new Exception("Unexpected operation");
            }

            if (nStackOperands == 1) ReplaceEntry(result);
            else { PushEntry(result); inputTextBox.Clear(); }

            Restore();
        }

        /// <summary>
        /// Multiplies 2..n as doubles, so any n below 2 gives 1, and 171 and above overflow to
        /// infinity rather than wrapping.
        /// </summary>
        private double Factorial(int n)
        {
            double result = 1.0;

            for (long i = 2; i <= n; i++)
                result *= i;

            return result;
        }


        /// <summary>
        /// With empty input, the entry below the top is op1 and the top is op2, so stack [7, 2]
        /// with Sub gives [5].
        /// </summary>
        private void ExecuteBinaryOperation(Op binOp) {
            string str = inputTextBox.Text;
            // With input present, the input is the second operand and the top of the stack is the
            // first.
            int nStackOperands = str.Length==0?2:1;
            if (nStackEntries < nStackOperands) {
                OperationInvalid();
                return;
            }

            SaveState();

            double op1;
            double op2;

            // stack[Count - nStackOperands] is the second entry from the top when both operands
            // come from the stack, and the top entry when the input supplies op2.
            op1 = stack[stack.Count-nStackOperands];
            op2 = (nStackOperands == 2) ? lastEntry : ConvToNumber(str, currentBase);
            double result;

            switch (binOp) {
            case Op.Add: result = op1 + op2; break;
            case Op.Sub: result = op1 - op2; break;
            case Op.Mul: result = op1 * op2; break;
            case Op.Div: result = op1 / op2; break;
            case Op.Pow  : result = Math.Pow (op1, op2); break;
            // XRoot raises op1 to 1/op2: 8 and 3 give 2.
            case Op.XRoot: result = Math.Pow (op1, 1/op2); break;
            // The bitwise operations, Mod and the shifts truncate to long, so fractions are
            // dropped. Mod takes the remainder as a double, so a divisor that truncates to zero
            // gives NaN, as 0/0 does, and no exception.
            case Op.And  : result = (long)op1 & (long)op2; break;
            case Op.Or   : result = (long)op1 | (long)op2; break;
            case Op.Xor  : result = (long)op1 ^ (long)op2; break;
            case Op.Mod  : result = (double)(long)op1 % (long)op2; break;
            // C# uses only the low six bits of a long shift count, so shifting by 64 leaves the
            // value unchanged and a count of -1 shifts by 63.
            case Op.ShiftL: result = (long)op1 << (int)op2; break;
            case Op.ShiftR: result = (long)op1 >> (int)op2; break;
            default : throw new Exception("Unexpected operation");
            }

            // With input present, the result overwrites op1 at the top and the input is cleared;
            // otherwise both operands are replaced by the result.
            if (nStackOperands == 2) Replace2Entries(result);
            else { ReplaceEntry(result); inputTextBox.Clear(); }

            Restore();
        }
    }
}
