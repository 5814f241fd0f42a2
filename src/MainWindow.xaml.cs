/*
 * Shows a Core War battle and lets the user load warriors, change settings and run, step or stop
 * the engine. The engine reports through the EngineInterface methods here: Repaint, TaskChange and
 * Cycle only store into the pixel, process and cycle fields, and a DispatcherTimer copies those to
 * the bitmap, the counters and the warrior list every 200 ms, while Started, Finished and Error
 * pass their work to the UI thread. Loading parses a .red file, hands the parsed stream to the
 * engine's Loader and records the name, source and parsed text under the warrior's id. Clear and
 * the settings dialog both rebuild the engine's core and then call NewCore, which restarts the
 * view and the lists at the new size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CorWX
{
    /// <summary>
    /// The main window: creates the engine and the parser, shows the core, the warriors and the
    /// battle's progress, and opens the dialogs.
    /// </summary>
    public partial class MainWindow : Window, EngineInterface
    {
        private Engine engine;
        private Parser parser;

        // The engine's thread only stores into these fields; the timer brings them to the
        // screen.
        private int[] pixels;
        /// <summary>
        /// Sized to 256 entries so that any byte warrior id passed to TaskChange indexes it without
        /// going out of range.
        /// </summary>
        private int[] processes = new int[byte.MaxValue + 1];
        private int cycles;

        private int columns;
        private int rows;
        private WriteableBitmap bitmap;
        private DispatcherTimer timer;

        // Index in the list is the warrior's id, since both count the warriors loaded since the
        // core was last rebuilt.
        private List<string> names = new List<string>();
        private List<string> sources = new List<string>();
        private List<string> loads = new List<string>();

        public MainWindow()
        {
            // The host is static and set before the Engine is built, so the new engine and the
            // Parser made from it report to this window; the last host set receives every engine's
            // calls.
            Engine.EngineInterface = this;
            engine = new Engine();
            parser = new Parser(engine);
            InitializeComponent();
            // If this changes the slider, sliderSpeed_ValueChanged writes the same value straight
            // back to the engine.
            sliderSpeed.Value = engine.SleepLimit;
            // NewCore runs before the timer exists, so the first tick already finds the bitmap and
            // the pixel array it copies.
            NewCore();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// Starts the core view, the list and the counters afresh at the engine's core size,
        /// after the core was rebuilt.
        /// </summary>
        private void NewCore()
        {
            // The grid is about twice as wide as tall: for 8000 cells, sqrt(16000) is 126.49,
            // giving 127 columns, and (8000 + 126) / 127 gives 63 rows, 8001 pixels with one left
            // over.
            columns = (int)Math.Ceiling(Math.Sqrt(2.0 * engine.CoreSize));
            rows = (engine.CoreSize + columns - 1) / columns;
            pixels = new int[columns * rows];
            // Only real core cells get the dark grey; padding pixels past CoreSize stay 0, which
            // is black in Bgr32.
            for (int i = 0; i < engine.CoreSize; i++) pixels[i] = 0x303030;
            bitmap = new WriteableBitmap(columns, rows, 96, 96, PixelFormats.Bgr32, null);
            imageCore.Source = bitmap;
            // The counters and the three lists restart along with the ids, which begin again at 0
            // after a rebuild.
            Array.Clear(processes, 0, processes.Length);
            cycles = 0;
            names.Clear();
            sources.Clear();
            loads.Clear();
            listBoxWarriors.Items.Clear();
            textBlockResult.Text = "";
            // Drawn at once instead of at the next tick, up to 200 ms later.
            timer_Tick(null, null);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Copies the whole array each tick; the stride is columns * 4 bytes because each Bgr32
            // pixel is one int.
            bitmap.WritePixels(new Int32Rect(0, 0, columns, rows), pixels, columns * 4, 0);
            textBlockCycles.Text = "Cycle " + cycles;
            List<string> counts = new List<string>();
            // names, the list items and the ids grow together in menuItemLoad_Click, so one index
            // reaches all three.
            for (int id = 0; id < names.Count; id++)
            {
                ((ListBoxItem)listBoxWarriors.Items[id]).Content = names[id] + " (" + processes[id] + ")";
                counts.Add(processes[id].ToString());
            }
            textBlockProcesses.Text = "Processes: " + string.Join(", ", counts);
        }

        public void Repaint(int address, Color color)
        {
            // Packs the colour in Bgr32 order, red in bits 16 to 23, green in 8 to 15, blue in 0
            // to 7, with alpha dropped: Gold, FF D7 00, becomes 0xFFD700.
            pixels[address] = (color.R << 16) | (color.G << 8) | color.B;
        }

        public void TaskChange(byte warrior, bool increment)
        {
            // Runs on the engine's thread and only adjusts the stored count; timer_Tick shows it.
            if (increment) processes[warrior]++;
            else processes[warrior]--;
        }

        public void Cycle()
        {
            cycles++;
        }

        public void Started()
        {
            // These three callbacks come from the engine's thread, so BeginInvoke queues the UI
            // work on the window's dispatcher and returns without waiting for it.
            Dispatcher.BeginInvoke(new Action<bool>(SetRunning), true);
        }

        public void Finished()
        {
            Dispatcher.BeginInvoke(new Action<bool>(SetRunning), false);
        }

        public void Error(Engine.ErrorState error)
        {
            Dispatcher.BeginInvoke(new Action<Engine.ErrorState>(ShowError), error);
        }

        private void ShowError(Engine.ErrorState error)
        {
            MessageBox.Show(this, error.ToString(), "CorWX", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// While a battle runs, nothing may change the core or the warriors. When it ends, the
        /// result is shown: the one warrior left wins, several left after MaxCycles cycles tie,
        /// otherwise the battle was stopped.
        /// </summary>
        private void SetRunning(bool running)
        {
            // Load, Clear, Settings and the list are switched together, so nothing can rebuild the
            // core, add a warrior or change the selection while a battle runs.
            menuItemLoad.IsEnabled = !running;
            menuItemClear.IsEnabled = !running;
            menuItemSettings.IsEnabled = !running;
            listBoxWarriors.IsEnabled = !running;
            Engine.Warrior warrior;
            if (running) textBlockResult.Text = "Running";
            else if (engine.QueuesCount == 1)
            {
                // QueuesAtID reports whether an id still has a queue; with one queue left, the
                // scan writes the survivor's name.
                for (int id = 0; id < names.Count; id++)
                    if (engine.QueuesAtID(id, out warrior)) textBlockResult.Text = names[id] + " wins";
            }
            else if (1 < engine.QueuesCount && engine.MaxCycles <= cycles) textBlockResult.Text = "Tie";
            else textBlockResult.Text = "Stopped";
        }

        private void menuItemLoad_Click(object sender, RoutedEventArgs e)
        {
            // Warriors is the most the core may hold; the check comes before the file dialog so no
            // file is chosen that could not be loaded.
            if (engine.Warriors <= engine.QueuesCount)
            {
                MessageBox.Show(this, "No more than " + engine.Warriors + " warriors can be loaded.", "CorWX");
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Redcode warriors (*.red)|*.red";
            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            if (dialog.ShowDialog(this) != true) return;
            Stream stream;
            string load;
            try
            {
                // The reader on the source file is disposed once Parse returns; the parsed text
                // comes back as its own stream.
                using (StreamReader reader = new StreamReader(dialog.FileName))
                    stream = parser.Parse(reader);
                // Disposing this reader would close the stream too, so it stays open; the rewind
                // lets Loader read the parsed text from its start.
                load = new StreamReader(stream).ReadToEnd();
                stream.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception exception) when (exception is ApplicationException || exception is ArgumentException || exception is DivideByZeroException)
            {
                MessageBox.Show(this, exception.Message, "CorWX", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // A refused warrior adds no entry to the lists, which keeps list index and engine id
            // in step.
            Engine.ErrorState error = engine.Loader(stream);
            if (error != Engine.ErrorState.Normal)
            {
                ShowError(error);
                return;
            }
            Engine.Warrior warrior;
            // The new warrior's id equals names.Count, the number loaded since the rebuild; the
            // out value supplies its id and colour, and the bool result is not needed.
            engine.QueuesAtID(names.Count, out warrior);
            names.Add(Path.GetFileName(dialog.FileName));
            // The source is read a second time from the file for the View window.
            sources.Add(File.ReadAllText(dialog.FileName));
            loads.Add(load);
            // Starts the count at 1 for the warrior's first task; TaskChange then raises and
            // lowers it.
            processes[warrior.id] = 1;
            ListBoxItem item = new ListBoxItem();
            // The item's text colour matches the warrior's cells; its content is filled in by the
            // timer_Tick call below.
            item.Foreground = new SolidColorBrush(warrior.color);
            listBoxWarriors.Items.Add(item);
            timer_Tick(null, null);
        }

        /// <summary>
        /// The selected warrior's next task is drawn blue, the others' red.
        /// </summary>
        private void listBoxWarriors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Engine.Warrior warrior;
            for (int id = 0; id < names.Count; id++)
            {
                if (engine.QueuesAtID(id, out warrior))
                {
                    // SelectedIndex is -1 with nothing selected, so every warrior is then drawn as
                    // unselected.
                    warrior.selected = id == listBoxWarriors.SelectedIndex;
                    warrior.PaintExecute();
                }
            }
        }

        private void menuItemView_Click(object sender, RoutedEventArgs e)
        {
            // All three lists share the list box's index, so the selected row picks the matching
            // name, source and load.
            if (listBoxWarriors.SelectedIndex < 0) return;
            WindowWarrior window = new WindowWarrior();
            window.Owner = this;
            window.Title = names[listBoxWarriors.SelectedIndex];
            window.textBoxSource.Text = sources[listBoxWarriors.SelectedIndex];
            window.textBoxLoad.Text = loads[listBoxWarriors.SelectedIndex];
            window.ShowDialog();
        }

        private void menuItemClear_Click(object sender, RoutedEventArgs e)
        {
            // A rebuild leaves no warriors loaded, as RebuildCoreFillsByInitialInstructionModifier
            // checks, so NewCore clears the window's lists to match.
            engine.RebuildCore();
            NewCore();
        }

        private void menuItemStart_Click(object sender, RoutedEventArgs e)
        {
            Run(false);
        }

        private void menuItemStep_Click(object sender, RoutedEventArgs e)
        {
            Run(true);
        }

        private void Run(bool step)
        {
            // A BackgroundWorker throws InvalidOperationException when RunWorkerAsync is called
            // while it is busy, so a second Start or Step is ignored.
            if (engine.backgroundWorker.IsBusy) return;
            // Set before the worker starts; with it true one round runs and the worker stops, as
            // StepModeStopsAfterOneRound checks.
            engine.step = step;
            engine.backgroundWorker.RunWorkerAsync();
        }

        private void menuItemStop_Click(object sender, RoutedEventArgs e)
        {
            // CancelAsync only asks the worker to stop; the battle ends when the engine's run
            // notices the request.
            engine.backgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Shows the engine's settings in a WindowSetup and, on OK, sets them on the engine,
        /// CoreSize first since the other setters check against it, and rebuilds the core.
        /// </summary>
        private void menuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            WindowSetup setup = new WindowSetup();
            setup.Owner = this;
            setup.numericUpDownCoreSize.Value = engine.CoreSize;
            setup.numericUpDownMaxCycles.Value = engine.MaxCycles;
            setup.numericUpDownMaxLength.Value = engine.MaxLength;
            setup.numericUpDownMaxProcesses.Value = engine.MaxProcesses;
            setup.numericUpDownMinDistance.Value = engine.MinDistance;
            setup.numericUpDownReadDistance.Value = engine.ReadDistance;
            // Each check box is ticked when its distance equals the core size.
            setup.checkBoxRead.IsChecked = engine.ReadDistance == engine.CoreSize;
            setup.numericUpDownWriteDistance.Value = engine.WriteDistance;
            setup.checkBoxWrite.IsChecked = engine.WriteDistance == engine.CoreSize;
            setup.numericUpDownSeparation.Value = engine.Separation;
            // Ticked when SeparationModifier is 0; 1 is the fixed placement that the tests'
            // Separate sets.
            setup.checkBoxSeparation.IsChecked = engine.SeparationModifier == 0;
            setup.numericUpDownWarriors.Value = engine.Warriors;
            Engine.Instruction instruction = engine.InitialInstruction;
            // Index 0 takes the instruction from the combo boxes and number fields below; 1 and 2
            // are the fixed choices in the switch further down.
            setup.comboBoxInitialInstruction.SelectedIndex = 0;
            setup.comboBoxOpcode.SelectedValue = instruction.opcode.ToString();
            setup.comboBoxModifier.SelectedValue = instruction.modifier.ToString();
            // Parser.modes holds each mode's symbol at the mode's enum value, so the symbol is
            // shown; the case 0 branch turns the symbol back into a mode.
            setup.comboBoxAMode.SelectedValue = Parser.modes[(int)instruction.aMode].ToString();
            setup.numericUpDownANumber.Value = instruction.aNumber;
            setup.comboBoxBMode.SelectedValue = Parser.modes[(int)instruction.bMode].ToString();
            setup.numericUpDownBNumber.Value = instruction.bNumber;
            // Any result but WindowSetup.Ok leaves the engine unchanged.
            if (setup.DoModal() != WindowSetup.Ok) return;

            // Each setter may replace a value out of its range with the core size, as
            // SettingsTests shows.
            engine.CoreSize = (int)setup.numericUpDownCoreSize.Value;
            engine.MaxCycles = (int)setup.numericUpDownMaxCycles.Value;
            engine.MaxLength = (int)setup.numericUpDownMaxLength.Value;
            engine.MaxProcesses = (int)setup.numericUpDownMaxProcesses.Value;
            engine.MinDistance = (int)setup.numericUpDownMinDistance.Value;
            engine.ReadDistance = (int)setup.numericUpDownReadDistance.Value;
            engine.WriteDistance = (int)setup.numericUpDownWriteDistance.Value;
            if (setup.checkBoxSeparation.IsChecked == true) engine.SeparationModifier = 0;
            else engine.SeparationModifier = 1;
            engine.Separation = (int)setup.numericUpDownSeparation.Value;
            engine.Warriors = (byte)setup.numericUpDownWarriors.Value;
            // A fresh Instruction keeps its default fields wherever a case sets none, which the
            // DAT.F case relies on for its opcode and B-number.
            instruction = new Engine.Instruction();
            switch (setup.comboBoxInitialInstruction.SelectedIndex)
            {
                case (0):
                    // SEQ is CMP, as the Parser reads it; a name the engine lacks stays DAT.
                    string name = (string)setup.comboBoxOpcode.SelectedValue;
                    if (name == "SEQ") name = "CMP";
                    // Compares the name with every engine opcode; with no match the default opcode
                    // remains.
                    for (int i = 0; i < Engine.opcode.Length; i++) if (Engine.opcode[i].ToString() == name) instruction.opcode = Engine.opcode[i];
                    instruction.modifier = (Engine.Modifier)Enum.Parse(typeof(Engine.Modifier), (string)setup.comboBoxModifier.SelectedValue);
                    // The first character of the chosen text is looked up in Parser.modes, and its
                    // index picks the matching Engine.mode entry.
                    instruction.aMode = Engine.mode[Array.IndexOf(Parser.modes, ((string)setup.comboBoxAMode.SelectedValue)[0])];
                    instruction.aNumber = (int)setup.numericUpDownANumber.Value;
                    instruction.bMode = Engine.mode[Array.IndexOf(Parser.modes, ((string)setup.comboBoxBMode.SelectedValue)[0])];
                    instruction.bNumber = (int)setup.numericUpDownBNumber.Value;
                    break;
                case (1):
                    // MOV.I $0, $-170, the negative number taken modulo the core size.
                    instruction.opcode = Engine.Opcode.MOV;
                    instruction.modifier = Engine.Modifier.I;
                    instruction.aMode = Engine.Mode.Direct;
                    instruction.bMode = Engine.Mode.Direct;
                    // Uses the new core size set above: for 8000 cells this stores 7830.
                    instruction.bNumber = engine.CoreSize - 170;
                    break;
                case (2):
                    // DAT.F $1, $0
                    instruction.modifier = Engine.Modifier.F;
                    instruction.aMode = Engine.Mode.Direct;
                    instruction.aNumber = 1;
                    instruction.bMode = Engine.Mode.Direct;
                    break;
            }
            engine.InitialInstruction = instruction;
            // RebuildCore fills the core with the new initial instruction, and NewCore resizes the
            // view to the new core size.
            engine.RebuildCore();
            NewCore();
        }

        private void menuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            new WindowAbout().DoModal();
        }

        private void sliderSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's value is truncated to whole units for the engine.
            engine.SleepLimit = (int)sliderSpeed.Value;
        }

        /// <summary>
        /// Shows the address under the mouse and the instruction the core holds there.
        /// </summary>
        private void imageCore_MouseMove(object sender, MouseEventArgs e)
        {
            Point point = e.GetPosition(imageCore);
            // Scales the mouse position to the grid whatever size the image is drawn at: with 127
            // by 63 cells shown at 254 by 126, the point (10.5, 3) gives row 1 and column 5,
            // address 1 * 127 + 5 = 132.
            int address = (int)(point.Y * rows / imageCore.ActualHeight) * columns + (int)(point.X * columns / imageCore.ActualWidth);
            // Padding pixels past the core's end, such as pixel 8000 in the 8001-pixel grid, show
            // nothing.
            if (address < 0 || engine.CoreSize <= address) return;
            Engine.Instruction instruction = engine.CoreAt(address);
            // Same layout as a parsed load: opcode.modifier, then each operand's mode symbol and
            // number.
            textBlockCell.Text = address + ": " + instruction.opcode + "." + instruction.modifier + " " +
                                 Parser.modes[(int)instruction.aMode] + instruction.aNumber + ", " +
                                 Parser.modes[(int)instruction.bMode] + instruction.bNumber;
        }
    }
}
