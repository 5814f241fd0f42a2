/*
 * Runs a battle simulation in which several loaded programs share one circular memory of
 * Instruction cells and take turns executing them. Settings go through validated properties, then
 * RebuildCore fills the core and resets the warrior list and the placement gaps. Loader parses one
 * program from a text stream, picks a start cell under the distance rules and adds a Warrior whose
 * task queue holds that program's start address. Start, which backgroundWorker's DoWork calls,
 * loops round-robin over the warriors, popping one task each and passing it to EMI94, which
 * resolves both operands, performs the opcode and requeues the follow-up addresses. All display
 * and status output goes through the static engineInterface, which must be set before Loader or
 * Start is called.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Media;

namespace CorWX
{
    public class Engine
    {
        /// <summary>
        /// An inclusive range of cells that may still serve as a warrior's start address; Loader
        /// picks starts from these ranges and splits them after each placement so later warriors
        /// keep the required distance.
        /// </summary>
        private struct Gap
        {
            public int left, right;

            /// <summary>
            /// Orders the ends so that left never exceeds right: new Gap(10, 3) stores left 3 and
            /// right 10.
            /// </summary>
            public Gap(int left, int right)
            {
                if (left < right)
                {
                    this.left = left;
                    this.right = right;
                }
                else
                {
                    this.left = right;
                    this.right = left;
                }
            }
        }

        /// <summary>
        /// One loaded program: its color, its id and a FIFO queue of addresses still to execute,
        /// one per running process. Start pops the head for each turn and EMI94 pushes the
        /// addresses that follow, so the queue's length is the warrior's process count.
        /// </summary>
        public class Warrior
        {
            /// <summary>
            /// Addresses reduced modulo coreSize, in execution order; index 0 is executed next.
            /// </summary>
            private List<int> tasks;

            /// <summary>
            /// Cap on the queue length, taken from maxProcesses when Loader creates the warrior;
            /// pushes beyond it are dropped.
            /// </summary>
            private int taskLimit;

            public Color color;

            /// <summary>
            /// Load order since the last RebuildCore, used by QueuesAtID and passed to
            /// engineInterface.TaskChange.
            /// </summary>
            public byte id;

            /// <summary>
            /// Chooses the color PaintExecute marks the next task with: blue when set, red
            /// otherwise.
            /// </summary>
            public bool selected;

            public int TaskCount { get { return (tasks.Count); } }

            public Warrior(int taskLimit, byte id)
            {
                this.tasks = new List<int>();
                this.taskLimit = taskLimit;
                this.id = id;
                selected = false;
            }

            /// <summary>
            /// A warrior with an empty queue has no process left; Start removes it on its next turn
            /// instead of popping.
            /// </summary>
            public bool IsAlive()
            {
                if (0 < tasks.Count) return true;
                else return false;
            }

            /// <summary>
            /// Removes and returns the head address. It must not be called on an empty queue, since
            /// the List indexer throws there, which is why Start checks IsAlive first.
            /// </summary>
            public int PopTask()
            {
                int temp = tasks[0];
                tasks.RemoveAt(0);
                return temp;
            }

            /// <summary>
            /// Appends an address only while the queue is below taskLimit, so a full queue silently
            /// loses the address; the head is repainted either way. Example: with taskLimit 400 and
            /// 400 queued, the address is dropped.
            /// </summary>
            public void PushTask(int task)
            {
                if (tasks.Count < taskLimit) tasks.Add(task);
                PaintExecute();
            }

            /// <summary>
            /// Marks the cell of the next address to run, so the display shows where each warrior
            /// will execute next; it does nothing when the queue is empty.
            /// </summary>
            public void PaintExecute()
            {
                if (0 < tasks.Count)
                    if (selected) engineInterface.Repaint(tasks[0], Colors.Blue);
                    else engineInterface.Repaint(tasks[0], Colors.Red);
            }
        }

        /// <summary>
        /// Outcome of Loader and EMI94: Normal on success, UndefinedInstruction for text or an
        /// instruction that cannot be parsed or run, and MinDistance, Separation or MaxLength when
        /// Loader cannot accept or place a program under those settings.
        /// </summary>
        public enum ErrorState
        {
            Normal,
            UndefinedInstruction,
            MinDistance,
            Separation,
            MaxLength
        }

        public enum Opcode
        {
            DAT, MOV, ADD, SUB, MUL, DIV, MOD,
            JMP, JMZ, JMN, DJN, CMP, SNE, SLT,
            SPL, NOP
        };

        public enum Modifier { A, B, AB, BA, F, X, I };

        public enum Mode
        {
            Immediate, Direct, A_indirect, B_indirect,
            A_decrement, B_decrement, A_increment, B_increment
        };

        /// <summary>
        /// One core cell. Being a struct, assigning it copies all six fields, which EMI94 relies on
        /// when it snapshots the executing instruction and its operands.
        /// </summary>
        public struct Instruction
        {
            public Opcode opcode;
            public Modifier modifier;
            public Mode aMode;
            public int aNumber;
            public Mode bMode;
            public int bNumber;
        }

        /// <summary>
        /// Lookup tables of every enum value: PrepareRandomInstruction draws from them uniformly
        /// and Loader matches parsed names against their ToString text.
        /// </summary>
        public static readonly Opcode[] opcode =
        {
            Opcode.DAT, Opcode.MOV, Opcode.ADD, Opcode.SUB, Opcode.MUL, Opcode.DIV, Opcode.MOD,
            Opcode.JMP, Opcode.JMZ, Opcode.JMN, Opcode.DJN, Opcode.CMP, Opcode.SNE, Opcode.SLT,
            Opcode.SPL, Opcode.NOP
        };

        public static readonly Modifier[] modifier =
        {
            Modifier.A, Modifier.B, Modifier.AB, Modifier.BA, Modifier.F, Modifier.X, Modifier.I
        };

        public static readonly Mode[] mode =
        {
            Mode.Immediate, Mode.Direct, Mode.A_indirect, Mode.B_indirect,
            Mode.A_decrement, Mode.B_decrement, Mode.A_increment, Mode.B_increment
        };

        /// <summary>
        /// Per-warrior display colors, assigned in load order and reused from the first entry after
        /// the twelfth.
        /// </summary>
        public static Color[] colors =
        {
            Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Magenta, Colors.Gold, Colors.LightGreen,
            Colors.DeepSkyBlue, Colors.White, Colors.Orange, Colors.SpringGreen, Colors.CornflowerBlue, Colors.HotPink
        };

        /// <summary>
        /// Static, so it is shared by every Engine instance; Warrior methods reach it directly, and
        /// setting it for one engine changes where all engines report.
        /// </summary>
        private static EngineInterface engineInterface;

        public static EngineInterface EngineInterface { set { engineInterface = value; } }

        public BackgroundWorker backgroundWorker;

        /// <summary>
        /// Runs the whole battle on the worker's thread, so every engineInterface call made from
        /// Start arrives on that thread.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Start();
        }

        /// <summary>
        /// Source for random core contents and for the random placement in Loader.
        /// </summary>
        private Random randomizer;

        private int sleepLimit;
        private int coreSize;
        private int maxCycles;
        /// <summary>
        /// Selects how RebuildCore fills cells: 0 with initialInstruction, 1 by keeping the old
        /// core's cells where they exist, 2 with random instructions; any other value acts like 0.
        /// </summary>
        public byte InitialInstructionModifier;
        private Instruction initialInstruction;
        private int maxLength;
        private int maxProcesses;
        private int minDistance;
        private int readDistance;
        private int writeDistance;
        /// <summary>
        /// Selects the placement rule: RebuildCore sizes the first gap from minDistance when 0 and
        /// from separation otherwise, while Loader uses the fixed separation only when it is 1 and
        /// the random minimum-distance placement for every other value.
        /// </summary>
        public byte SeparationModifier;
        private int separation;
        private byte warriors;

        /// <summary>
        /// When set, Start runs one round, every warrior taking one turn, and then cancels itself;
        /// it also skips the pause between turns.
        /// </summary>
        public bool step;
        /// <summary>
        /// Set by Start while its loop runs and cleared when the loop ends or stops for a step or
        /// an error.
        /// </summary>
        public bool IsBusy;

        /// <summary>
        /// Negative values are ignored here and the previous setting is kept.
        /// </summary>
        public int SleepLimit { get { return (sleepLimit); } set { if (0 <= value && value <= int.MaxValue) sleepLimit = value; } }
        public int CoreSize { get { return (coreSize); } set { if (0 <= value && value <= int.MaxValue) coreSize = value; } }
        public int MaxCycles { get { return (maxCycles); } set { if (0 <= value && value <= int.MaxValue) maxCycles = value; } }

        /// <summary>
        /// Stores any opcode, modifier and modes unchanged; the numbers must lie in [0, CoreSize),
        /// otherwise both are replaced by coreSize - 1, even if only one was out of range. Example:
        /// coreSize 8000, aNumber 12 and bNumber 9000 store 7999 in both.
        /// </summary>
        public Instruction InitialInstruction
        {
            get { return (initialInstruction); }
            set
            {
                if (0 <= value.aNumber && value.aNumber < CoreSize && 0 <= value.bNumber && value.bNumber < CoreSize)
                    initialInstruction = value;
                else
                {
                    initialInstruction = value;
                    initialInstruction.aNumber = coreSize - 1;
                    initialInstruction.bNumber = coreSize - 1;
                }
            }
        }

        /// <summary>
        /// These range checks read CoreSize, so it must be set first; an out-of-range value is not
        /// ignored but replaced by the largest allowed one. Example: coreSize 8000, MaxLength 9000
        /// stores 8000 and MinDistance 9000 stores 7999.
        /// </summary>
        public int MaxLength { get { return (maxLength); } set { if (0 <= value && value <= CoreSize) maxLength = value; else maxLength = coreSize; } }
        public int MaxProcesses { get { return (maxProcesses); } set { if (0 <= value && value <= int.MaxValue) maxProcesses = value; } }
        public int MinDistance { get { return (minDistance); } set { if (0 <= value && value < CoreSize) minDistance = value; else minDistance = coreSize - 1; } }
        /// <summary>
        /// The read and write limits must divide coreSize so that folding lines up with the wrap;
        /// any other value, including zero, falls back to coreSize.
        /// </summary>
        public int ReadDistance { get { return (readDistance); } set { if (0 < value && value <= CoreSize && CoreSize % value == 0) readDistance = value; else readDistance = coreSize; } }
        public int WriteDistance { get { return (writeDistance); } set { if (0 < value && value <= CoreSize && CoreSize % value == 0) writeDistance = value; else writeDistance = coreSize; } }
        public int Separation { get { return (separation); } set { if (0 <= value && value < CoreSize) separation = value; else separation = coreSize - 1; } }
        public byte Warriors { get { return (warriors); } set { if (0 <= value && value <= byte.MaxValue) warriors = value; } }

        /// <summary>
        /// Restores the standard settings and rebuilds the core, discarding every loaded warrior;
        /// SleepLimit, step and IsBusy are left as they were.
        /// </summary>
        public void LoadDefault()
        {
            // CoreSize comes first because the later setters validate against it.
            CoreSize = 8000;
            MaxCycles = 8000;
            InitialInstructionModifier = 0;
            // initialInstruction is filled field by field, which skips the InitialInstruction
            // setter's range check; zero numbers are within range anyway.
            initialInstruction.opcode = Opcode.DAT;
            initialInstruction.modifier = Modifier.F;
            initialInstruction.aMode = Mode.Direct;
            initialInstruction.aNumber = 0;
            initialInstruction.bMode = Mode.Direct;
            initialInstruction.bNumber = 0;
            MaxLength = 200;
            MaxProcesses = 400;
            MinDistance = 200;
            ReadDistance = 8000;
            WriteDistance = 8000;
            SeparationModifier = 0;
            Separation = 0;
            Warriors = 12;
            // Applies the new core size and clears warriors and gaps.
            RebuildCore();
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so it is given the lengths and coreSize: every
        /// opcode, modifier and mode and every value up to coreSize - 1 can occur.
        /// </summary>
        private Instruction PrepareRandomInstruction()
        {
            Instruction instruction;
            instruction.opcode = opcode[randomizer.Next(0, opcode.Length)];
            instruction.modifier = modifier[randomizer.Next(0, modifier.Length)];
            instruction.aMode = mode[randomizer.Next(0, mode.Length)];
            instruction.aNumber = randomizer.Next(0, CoreSize);
            instruction.bMode = mode[randomizer.Next(0, mode.Length)];
            instruction.bNumber = randomizer.Next(0, CoreSize);
            return (instruction);
        }

        /// <summary>
        /// Returns the cell at address, or initialInstruction when address is at or past
        /// Core.Length.
        /// </summary>
        public Instruction CoreAt(int address)
        {
            if (address < Core.Length) return (Core[address]);
            else return (initialInstruction);
        }

        /// <summary>
        /// The circular memory; every address used with it is reduced modulo coreSize first.
        /// </summary>
        private Instruction[] Core;
        /// <summary>
        /// Warriors in turn order; Start visits them by index and removes those without tasks, so
        /// later indexes shift down by one after a removal.
        /// </summary>
        private List<Warrior> Queues;
        /// <summary>
        /// Completed rounds since RebuildCore; Start stops once it reaches maxCycles.
        /// </summary>
        private int cycles;

        /// <summary>
        /// Ranges of start addresses still open to Loader, rebuilt by RebuildCore and split or
        /// shrunk by each load.
        /// </summary>
        private List<Gap> gaps;

        // How many warriors were loaded since the core was last rebuilt; the next one's id.
        private int loaded;

        /// <summary>
        /// Allocates a core of coreSize cells, fills them per InitialInstructionModifier, then
        /// resets warriors, gaps, the load count and cycles; it must run after a size change and
        /// before the warriors of a new battle are loaded.
        /// </summary>
        public void RebuildCore()
        {
            // The old array is held so mode 1 can copy its cells into the new one.
            Instruction[] temp = Core;
            Core = new Instruction[coreSize];
            for (int i = 0; i < coreSize; i++)
            {
                switch (InitialInstructionModifier)
                {
                    case (0):
                        Core[i] = initialInstruction;
                        break;
                    case (1):
                        // Cells below the old length keep their contents and a grown core's new
                        // cells get initialInstruction; a shrunk core drops the old cells past its
                        // end. Example: old size 8000, new 10000: cells 0 to 7999 are copied and
                        // 8000 to 9999 get the initial instruction.
                        if (i < temp.Length) Core[i] = temp[i];
                        else Core[i] = initialInstruction;
                        break;
                    case (2):
                        Core[i] = PrepareRandomInstruction();
                        break;
                    default:
                        Core[i] = initialInstruction;
                        break;
                }
            }
            // Loaded warriors are discarded here, so no queue keeps addresses from before the
            // rebuild.
            Queues = new List<Warrior>();
            gaps = new List<Gap>();
            loaded = 0;
            switch (SeparationModifier)
            {
                case (0):
                    // With coreSize 8000 and minDistance 200 the first gap is 0 to 7799, so a
                    // start at 7799 lies 201 cells before cell 0 when the core wraps.
                    gaps.Add(new Gap(0, coreSize - 1 - minDistance));
                    break;
                default:
                    gaps.Add(new Gap(0, coreSize - 1 - separation));
                    break;
            }
            cycles = 0;
        }

        /// <summary>
        /// Finds the warrior with the given id by a linear scan of the warrior list.
        /// </summary>
        public bool QueuesAtID(int id, out Warrior outWarrior)
        {
            foreach (Warrior warrior in Queues)
            {
                if (warrior.id == id)
                {
                    outWarrior = warrior;
                    return (true);
                }
            }
            // On a miss the out value is a new empty warrior with id 0, which is also the first
            // loaded warrior's id, so callers must go by the return value.
            outWarrior = new Warrior(0, 0);
            return (false);
        }

        /// <summary>
        /// Counts every warrior still in the list, including one whose queue emptied but whose turn
        /// to be removed has not come yet.
        /// </summary>
        public int QueuesCount { get { return (Queues.Count); } }

        /// <summary>
        /// Maps a relative offset into the signed window of size limit around the current cell;
        /// a pointer at or past coreSize (an indirect sum) is first taken modulo coreSize, and
        /// offsets above coreSize - limit/2 are then already the negative side and pass through.
        /// Example: coreSize 8000, limit 8000: offset 7990 is returned as is; offset 30 gives 30.
        /// With limit 400, offset 250 gives 250 % 400 = 250, above 200, so 250 + 8000 - 400 = 7850,
        /// a backward reach of 150.
        /// </summary>
        private int Fold(int pointer, int limit)
        {
            pointer %= coreSize;
            if (pointer > coreSize - limit / 2) return (pointer);
            else
            {
                int temp = pointer % limit;
                if (temp > limit / 2) return (temp + coreSize - limit);
                else return (temp);
            }
        }

        /// <summary>
        /// Maps an operand's prefix character to its addressing mode; an unknown character returns
        /// false with Direct as a placeholder, so Loader requires every operand to carry a prefix,
        /// '$' included.
        /// </summary>
        private bool whatMode(char identifier, out Mode mode)
        {
            switch (identifier)
            {
                case ('#'):
                    mode = Mode.Immediate;
                    return (true);
                case ('$'):
                    mode = Mode.Direct;
                    return (true);
                case ('*'):
                    mode = Mode.A_indirect;
                    return (true);
                case ('@'):
                    mode = Mode.B_indirect;
                    return (true);
                case ('{'):
                    mode = Mode.A_decrement;
                    return (true);
                case ('<'):
                    mode = Mode.B_decrement;
                    return (true);
                case ('}'):
                    mode = Mode.A_increment;
                    return (true);
                case ('>'):
                    mode = Mode.B_increment;
                    return (true);
                default:
                    mode = Mode.Direct;
                    return (false);
            }
        }

        /// <summary>
        /// Parses one program and places it. Each instruction line must read as OPCODE.MODIFIER, a
        /// space, a prefixed A number, a comma and one space, a prefixed B number and CR LF, such
        /// as MOV.I $0, $1; the first line starting with a digit gives the start offset. Every
        /// check returns before the core, gaps or queues change, so a refused program leaves the
        /// engine as it was.
        /// </summary>
        public ErrorState Loader(Stream stream)
        {
            List<Instruction> tempInst = new List<Instruction>();
            int startPC = 0;
            int start = 0;
            StreamReader reader = new StreamReader(stream);
            StringBuilder temp = new StringBuilder();
            // Peek returns -1 at the end of the stream, which is not a digit; the reads below stop
            // at the end, and the empty opcode is refused, so a stream without a start line is too.
            while (!char.IsDigit((char)reader.Peek()))
            {
                // A fresh instruction starts as DAT.A with Immediate modes, the enums' zero
                // values; the name checks below rely on that to detect a failed match.
                Instruction instruction = new Instruction();
                temp = new StringBuilder();
                while (!reader.EndOfStream && reader.Peek() != '.') temp.Append((char)reader.Read());
                reader.Read();
                for (int i = 0; i < opcode.Length; i++) if (opcode[i].ToString() == temp.ToString()) instruction.opcode = opcode[i];
                // The loop leaves the opcode at DAT when no name matched, so a mismatch shows as
                // its name differing from the text; the comparison is case-sensitive, so mov is
                // refused.
                if (instruction.opcode.ToString() != temp.ToString()) return (ErrorState.UndefinedInstruction);
                temp = new StringBuilder();
                while (!reader.EndOfStream && reader.Peek() != ' ') temp.Append((char)reader.Read());
                reader.Read();
                // The same test for the modifier, whose unmatched value stays A.
                for (int i = 0; i < modifier.Length; i++) if (modifier[i].ToString() == temp.ToString()) instruction.modifier = modifier[i];
                if (instruction.modifier.ToString() != temp.ToString()) return (ErrorState.UndefinedInstruction);
                // The character right after the space must be a mode prefix; a bare number fails
                // because its first digit is taken as the prefix.
                if (!whatMode((char)reader.Read(), out instruction.aMode)) return (ErrorState.UndefinedInstruction);
                temp = new StringBuilder();
                while (!reader.EndOfStream && reader.Peek() != ',') temp.Append((char)reader.Read());
                reader.Read();
                if (!int.TryParse(temp.ToString(), out instruction.aNumber)) return (ErrorState.UndefinedInstruction);
                while (instruction.aNumber < 0) instruction.aNumber += coreSize;
                instruction.aNumber %= coreSize;
                // Skips the single space that must follow the comma.
                reader.Read();
                if (!whatMode((char)reader.Read(), out instruction.bMode)) return (ErrorState.UndefinedInstruction);
                temp = new StringBuilder();
                while (!reader.EndOfStream && reader.Peek() != '\r') temp.Append((char)reader.Read());
                reader.Read();
                reader.Read();
                if (!int.TryParse(temp.ToString(), out instruction.bNumber)) return (ErrorState.UndefinedInstruction);
                while (instruction.bNumber < 0) instruction.bNumber += coreSize;
                instruction.bNumber %= coreSize;
                // A program may hold at most maxLength instructions; with 200, the 201st line
                // returns MaxLength.
                if (tempInst.Count < maxLength) tempInst.Add(instruction);
                else return (ErrorState.MaxLength);
            }

            // The start line is read whole; int.Parse throws when it is not an integer, and that
            // exception leaves Loader. The value is an offset from the program's first cell.
            startPC = int.Parse(reader.ReadLine());
            if (startPC < 0) startPC = 0;

            // Fixed separation: each program starts at the left end of the single open range,
            // which then begins separation + 1 cells later. Example: coreSize 8000, separation
            // 1000: the first gap is 0 to 6999 and programs start at 0, 1001, 2002 and so on until
            // the range is too short.
            if (SeparationModifier == 1)
            {
                if (0 < gaps.Count)
                {
                    int left = gaps[0].left;
                    int right = gaps[0].right;
                    // The program must fit within separation + 1 cells and within the range;
                    // otherwise, or when no range is left, Separation is returned.
                    if (tempInst.Count <= separation + 1 && right - left + 1 >= tempInst.Count)
                    {
                        start = left;
                        if (left + separation + 1 <= right)
                        {
                            left += separation + 1;
                            gaps.RemoveAt(0);
                            gaps.Add(new Gap(left, right));
                        }
                        else gaps.RemoveAt(0);
                    }
                    else return (ErrorState.Separation);
                }
                else return (ErrorState.Separation);
            }
            else
            {
                // Minimum distance: collects every gap that can still hold a start, picks one at
                // random and a random start inside it, then splits the gap around the new program.
                int i = 0;
                int left = 0;
                int right = 0;
                List<int> skip = new List<int>();
                for (; i < gaps.Count; i++)
                {
                    left = gaps[i].left;
                    right = gaps[i].right;
                    // A program longer than minDistance + 1 cells needs more room after its start,
                    // so the latest allowed start moves back by the excess. Example: minDistance
                    // 200 and 250 instructions shrink right by 49.
                    if (tempInst.Count > minDistance + 1) right -= tempInst.Count - minDistance - 1;
                    if (right - left >= 0) skip.Add(i);
                }
                // No usable gap means the core is too full for another program at this distance.
                if (0 == skip.Count) return (ErrorState.MinDistance);
                // Next is exclusive at its upper bound, so it is given one past the last index of
                // skip here, and one past the gap's right end below.
                i = skip[randomizer.Next(0, skip.Count)];
                // The chosen gap is trimmed again the same way, since the values left by the scan
                // belong to the last gap checked.
                left = gaps[i].left;
                right = gaps[i].right;
                if (tempInst.Count > minDistance + 1) right -= tempInst.Count - minDistance - 1;
                // Only the gap made by RebuildCore starts at 0, so the first program placed in
                // this branch after a rebuild lands at cell 0; later starts are drawn from the
                // trimmed range.
                if (left == 0) start = left;
                else start = randomizer.Next(left, right + 1);
                // The gap's untrimmed right end is restored, since the range left after the
                // program reaches to it.
                right = gaps[i].right;
                gaps.RemoveAt(i);
                // The part before the new program stays open if it ends at least minDistance + 1
                // cells before start. Trace, coreSize 8000, minDistance 200, 10-cell programs: the
                // first load at 0 leaves gap 201 to 7799; a second at 4000 leaves 201 to 3799 and
                // 4201 to 7799, so any two starts are more than 200 apart.
                if (start - minDistance - 1 - left >= 0) gaps.Add(new Gap(left, start - minDistance - 1));
                // After the program, the range reopens past its last cell when it is longer than
                // minDistance + 1, and otherwise minDistance + 1 cells after start.
                if (tempInst.Count > minDistance + 1)
                {
                    if (right - (start + tempInst.Count) >= 0) gaps.Add(new Gap(start + tempInst.Count, right));
                }
                else if (right - (start + minDistance + 1) >= 0) gaps.Add(new Gap(start + minDistance + 1, right));
            }

            // The warrior id counts the warriors loaded since the core was last rebuilt, so it
            // stays unique when warriors have died; the color repeats after the 12 entries of
            // colors.
            Queues.Add(new Warrior(maxProcesses, Convert.ToByte(loaded)));
            Queues[Queues.Count - 1].color = colors[loaded % colors.Length];
            loaded++;
            // Copies the program cell by cell, wrapping past the core's end, and paints each cell
            // in the warrior's color.
            for (int i = 0; i < tempInst.Count; i++)
            {
                Core[(start + i) % coreSize] = tempInst[i];
                engineInterface.Repaint((start + i) % coreSize, Queues[Queues.Count - 1].color);
            }
            // The only initial process starts at the offset read from the start line: start 4000
            // and offset 3 give 4003.
            Queues[Queues.Count - 1].PushTask((start + startPC) % coreSize);
            return (ErrorState.Normal);
        }

        /// <summary>
        /// Executes the instruction at PC for warrior. It resolves the A operand, then the B
        /// operand, each into a read and a write offset from PC folded by readDistance and
        /// writeDistance, and snapshots the cell each read offset points to; the opcode then reads
        /// only those snapshots, writes through the write offsets and pushes the warrior's next
        /// addresses. A process ends when nothing is pushed for it.
        /// </summary>
        private ErrorState EMI94(Warrior warrior, int PC)
        {
            // A copy, so writes to Core[PC] during this step do not change the instruction being
            // executed.
            Instruction opcodeRegister = Core[PC];
            Instruction operand1Register, operand2Register;
            int operand1Read = 0;
            int operand1Write = 0;
            int operand2Read = 0;
            int operand2Write = 0;
            int indirectRedirect = 0;
            // An immediate operand points at the executing cell itself, so its register is the
            // current instruction.
            if (opcodeRegister.aMode == Mode.Immediate) operand1Write = operand1Read = 0;
            else
            {
                // Read and write offsets are folded separately, so with different limits the two
                // can name different cells.
                operand1Read = Fold(opcodeRegister.aNumber, readDistance);
                operand1Write = Fold(opcodeRegister.aNumber, writeDistance);
                if (opcodeRegister.aMode == Mode.A_indirect || opcodeRegister.aMode == Mode.A_decrement || opcodeRegister.aMode == Mode.A_increment)
                {
                    // The pointer cell's A field is decremented before it is read, wrapping 0 to
                    // coreSize - 1. Example: PC 100, A number 5, cell 105's A field 10: it becomes
                    // 9 and the operand is Fold(5 + 9) = 14, cell 114.
                    if (opcodeRegister.aMode == Mode.A_decrement) Core[(PC + operand1Write) % coreSize].aNumber = (Core[(PC + operand1Write) % coreSize].aNumber - 1 + coreSize) % coreSize;
                    else if (opcodeRegister.aMode == Mode.A_increment) indirectRedirect = (PC + operand1Write) % coreSize;
                    // The pointer cell's field is added to the first offset and folded again,
                    // giving the indirect target relative to PC.
                    operand1Read = Fold(operand1Read + Core[(PC + operand1Read) % coreSize].aNumber, readDistance);
                    operand1Write = Fold(operand1Write + Core[(PC + operand1Write) % coreSize].aNumber, writeDistance);
                }
                if (opcodeRegister.aMode == Mode.B_indirect || opcodeRegister.aMode == Mode.B_decrement || opcodeRegister.aMode == Mode.B_increment)
                {
                    if (opcodeRegister.aMode == Mode.B_decrement) Core[(PC + operand1Write) % coreSize].bNumber = (Core[(PC + operand1Write) % coreSize].bNumber - 1 + coreSize) % coreSize;
                    else if (opcodeRegister.aMode == Mode.B_increment) indirectRedirect = (PC + operand1Write) % coreSize;
                    operand1Read = Fold(operand1Read + Core[(PC + operand1Read) % coreSize].bNumber, readDistance);
                    operand1Write = Fold(operand1Write + Core[(PC + operand1Write) % coreSize].bNumber, writeDistance);
                }
            }
            // The A register is captured before the increment below, so it holds the target's
            // value from before that increment.
            operand1Register = Core[(PC + operand1Read) % coreSize];
            // The recorded pointer cell is incremented, wrapping coreSize - 1 to 0, before the B
            // operand is resolved, so B sees the new value. indirectRedirect is shared with the B
            // operand but only read under the same mode test that set it.
            if (opcodeRegister.aMode == Mode.A_increment) Core[indirectRedirect].aNumber = (Core[indirectRedirect].aNumber + 1) % coreSize;
            else if (opcodeRegister.aMode == Mode.B_increment) Core[indirectRedirect].bNumber = (Core[indirectRedirect].bNumber + 1) % coreSize;
            // The B operand is resolved the same way, after every side effect of the A operand.
            if (opcodeRegister.bMode == Mode.Immediate) operand2Write = operand2Read = 0;
            else
            {
                operand2Read = Fold(opcodeRegister.bNumber, readDistance);
                operand2Write = Fold(opcodeRegister.bNumber, writeDistance);
                if (opcodeRegister.bMode == Mode.A_indirect || opcodeRegister.bMode == Mode.A_decrement || opcodeRegister.bMode == Mode.A_increment)
                {
                    if (opcodeRegister.bMode == Mode.A_decrement) Core[(PC + operand2Write) % coreSize].aNumber = (Core[(PC + operand2Write) % coreSize].aNumber - 1 + coreSize) % coreSize;
                    else if (opcodeRegister.bMode == Mode.A_increment) indirectRedirect = (PC + operand2Write) % coreSize;
                    operand2Read = Fold(operand2Read + Core[(PC + operand2Read) % coreSize].aNumber, readDistance);
                    operand2Write = Fold(operand2Write + Core[(PC + operand2Write) % coreSize].aNumber, writeDistance);
                }
                if (opcodeRegister.bMode == Mode.B_indirect || opcodeRegister.bMode == Mode.B_decrement || opcodeRegister.bMode == Mode.B_increment)
                {
                    if (opcodeRegister.bMode == Mode.B_decrement) Core[(PC + operand2Write) % coreSize].bNumber = (Core[(PC + operand2Write) % coreSize].bNumber - 1 + coreSize) % coreSize;
                    else if (opcodeRegister.bMode == Mode.B_increment) indirectRedirect = (PC + operand2Write) % coreSize;
                    operand2Read = Fold(operand2Read + Core[(PC + operand2Read) % coreSize].bNumber, readDistance);
                    operand2Write = Fold(operand2Write + Core[(PC + operand2Write) % coreSize].bNumber, writeDistance);
                }
            }
            // Snapshot of the B target before any write; arithmetic and tests use its old value.
            operand2Register = Core[(PC + operand2Read) % coreSize];
            if (opcodeRegister.bMode == Mode.A_increment) Core[indirectRedirect].aNumber = (Core[indirectRedirect].aNumber + 1) % coreSize;
            else if (opcodeRegister.bMode == Mode.B_increment) Core[indirectRedirect].bNumber = (Core[indirectRedirect].bNumber + 1) % coreSize;
            switch (opcodeRegister.opcode)
            {
                case (Opcode.DAT):
                    // DAT pushes nothing, so this process ends; the interface is told of the lost
                    // task and the warrior's next head is repainted.
                    engineInterface.TaskChange(warrior.id, false);
                    warrior.PaintExecute();
                    break;

                // MOV writes the chosen fields of the A register into the B write target; as the A
                // register is a snapshot, a source that is also the target still supplies its old
                // values.
                case (Opcode.MOV):
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                            Core[(PC + operand2Write) % coreSize].aNumber = operand1Register.aNumber;
                            break;
                        case (Modifier.B):
                            Core[(PC + operand2Write) % coreSize].bNumber = operand1Register.bNumber;
                            break;
                        case (Modifier.AB):
                            Core[(PC + operand2Write) % coreSize].bNumber = operand1Register.aNumber;
                            break;
                        case (Modifier.BA):
                            Core[(PC + operand2Write) % coreSize].aNumber = operand1Register.bNumber;
                            break;
                        case (Modifier.F):
                            Core[(PC + operand2Write) % coreSize].aNumber = operand1Register.aNumber;
                            Core[(PC + operand2Write) % coreSize].bNumber = operand1Register.bNumber;
                            break;
                        case (Modifier.X):
                            Core[(PC + operand2Write) % coreSize].bNumber = operand1Register.aNumber;
                            Core[(PC + operand2Write) % coreSize].aNumber = operand1Register.bNumber;
                            break;
                        case (Modifier.I):
                            Core[(PC + operand2Write) % coreSize] = operand1Register;
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    engineInterface.Repaint((PC + operand2Write) % coreSize, warrior.color);
                    warrior.PushTask((PC + 1) % coreSize);
                    break;

                case (Opcode.ADD):
                case (Opcode.SUB):
                case (Opcode.MUL):
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                            Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            break;
                        case (Modifier.B):
                            Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            break;
                        case (Modifier.AB):
                            Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            break;
                        case (Modifier.BA):
                            Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            break;
                        case (Modifier.F):
                        case (Modifier.I):
                            Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            break;
                        case (Modifier.X):
                            Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    engineInterface.Repaint((PC + operand2Write) % coreSize, warrior.color);
                    warrior.PushTask((PC + 1) % coreSize);
                    break;

                // DIV and MOD refuse a zero divisor field by field: with F, an A divisor of 0 and
                // a B divisor of 2 still write the B result, then the process ends because
                // cantDivide is set.
                case (Opcode.DIV):
                case (Opcode.MOD):
                    bool cantDivide = false;
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                            if (operand1Register.aNumber != 0) Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        case (Modifier.B):
                            if (operand1Register.bNumber != 0) Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        case (Modifier.AB):
                            if (operand1Register.aNumber != 0) Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        case (Modifier.BA):
                            if (operand1Register.bNumber != 0) Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        case (Modifier.F):
                        case (Modifier.I):
                            if (operand1Register.aNumber != 0) Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            if (operand1Register.bNumber != 0) Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        case (Modifier.X):
                            if (operand1Register.aNumber != 0) Core[(PC + operand2Write) % coreSize].bNumber = EMI94Calculator(operand2Register.bNumber, operand1Register.aNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            if (operand1Register.bNumber != 0) Core[(PC + operand2Write) % coreSize].aNumber = EMI94Calculator(operand2Register.aNumber, operand1Register.bNumber, opcodeRegister.opcode);
                            else cantDivide = true;
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    if (!cantDivide)
                    {
                        engineInterface.Repaint((PC + operand2Write) % coreSize, warrior.color);
                        warrior.PushTask((PC + 1) % coreSize);
                    }
                    else
                    {
                        engineInterface.TaskChange(warrior.id, false);
                        warrior.PaintExecute();
                    }
                    break;

                // JMP continues at the A operand's read target; an immediate A operand jumps to PC
                // itself.
                case (Opcode.JMP):
                    warrior.PushTask((PC + operand1Read) % coreSize);
                    break;

                // JMZ and JMN test the B register's fields against 0 and continue at the A target
                // or at PC + 1.
                case (Opcode.JMZ):
                case (Opcode.JMN):
                    switch (opcodeRegister.modifier)
                    {
                        // A and BA test the A field, B and AB the B field.
                        case (Modifier.A):
                        case (Modifier.BA):
                            if (EMI94Comparator(operand2Register.aNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.B):
                        case (Modifier.AB):
                            if (EMI94Comparator(operand2Register.bNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.F):
                        case (Modifier.X):
                        case (Modifier.I):
                            // JMZ jumps when both fields are zero, JMN when either is nonzero.
                            if (opcodeRegister.opcode == Opcode.JMZ ? EMI94Comparator(operand2Register.aNumber, 0, opcodeRegister.opcode) && EMI94Comparator(operand2Register.bNumber, 0, opcodeRegister.opcode) : EMI94Comparator(operand2Register.aNumber, 0, opcodeRegister.opcode) || EMI94Comparator(operand2Register.bNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    break;

                // DJN decrements the B target in core and in the snapshot, then jumps when the
                // decremented snapshot value is nonzero. Example: a B field of 1 becomes 0 and
                // execution falls through to PC + 1; 0 becomes coreSize - 1 and jumps.
                case (Opcode.DJN):
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                        case (Modifier.BA):
                            // The core cell is written through the write offset and the tested
                            // copy comes from the read offset; with different folding limits these
                            // can be different cells.
                            Core[(PC + operand2Write) % coreSize].aNumber = (Core[(PC + operand2Write) % coreSize].aNumber - 1 + coreSize) % coreSize;
                            operand2Register.aNumber = (operand2Register.aNumber - 1 + coreSize) % coreSize;
                            if (EMI94Comparator(operand2Register.aNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.B):
                        case (Modifier.AB):
                            Core[(PC + operand2Write) % coreSize].bNumber = (Core[(PC + operand2Write) % coreSize].bNumber - 1 + coreSize) % coreSize;
                            operand2Register.bNumber = (operand2Register.bNumber - 1 + coreSize) % coreSize;
                            if (EMI94Comparator(operand2Register.bNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.F):
                        case (Modifier.X):
                        case (Modifier.I):
                            Core[(PC + operand2Write) % coreSize].aNumber = (Core[(PC + operand2Write) % coreSize].aNumber - 1 + coreSize) % coreSize;
                            operand2Register.aNumber = (operand2Register.aNumber - 1 + coreSize) % coreSize;
                            Core[(PC + operand2Write) % coreSize].bNumber = (Core[(PC + operand2Write) % coreSize].bNumber - 1 + coreSize) % coreSize;
                            operand2Register.bNumber = (operand2Register.bNumber - 1 + coreSize) % coreSize;
                            if (EMI94Comparator(operand2Register.aNumber, 0, opcodeRegister.opcode) || EMI94Comparator(operand2Register.bNumber, 0, opcodeRegister.opcode)) warrior.PushTask((PC + operand1Read) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    break;

                // CMP and SNE skip the next instruction, continuing at PC + 2, when their test
                // holds, and go on at PC + 1 otherwise.
                case (Opcode.CMP):
                case (Opcode.SNE):
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.B):
                            if (EMI94Comparator(operand1Register.bNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.AB):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.BA):
                            if (EMI94Comparator(operand1Register.bNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.F):
                            // CMP skips when both pairs are equal, SNE when either pair differs.
                            if (opcodeRegister.opcode == Opcode.CMP ? EMI94Comparator(operand1Register.aNumber, operand2Register.aNumber, opcodeRegister.opcode) && EMI94Comparator(operand1Register.bNumber, operand2Register.bNumber, opcodeRegister.opcode) : EMI94Comparator(operand1Register.aNumber, operand2Register.aNumber, opcodeRegister.opcode) || EMI94Comparator(operand1Register.bNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.X):
                            if (opcodeRegister.opcode == Opcode.CMP ? EMI94Comparator(operand1Register.aNumber, operand2Register.bNumber, opcodeRegister.opcode) && EMI94Comparator(operand1Register.bNumber, operand2Register.aNumber, opcodeRegister.opcode) : EMI94Comparator(operand1Register.aNumber, operand2Register.bNumber, opcodeRegister.opcode) || EMI94Comparator(operand1Register.bNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.I):
                            if (EMI94InstructionComparator(operand1Register, operand2Register, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    break;

                // SLT skips when the A register's value is less than the B register's: A field 3
                // against B field 5 continues at PC + 2.
                case (Opcode.SLT):
                    switch (opcodeRegister.modifier)
                    {
                        case (Modifier.A):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.B):
                            if (EMI94Comparator(operand1Register.bNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.AB):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.BA):
                            if (EMI94Comparator(operand1Register.bNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.F):
                        case (Modifier.I):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.aNumber, opcodeRegister.opcode) && EMI94Comparator(operand1Register.bNumber, operand2Register.bNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        case (Modifier.X):
                            if (EMI94Comparator(operand1Register.aNumber, operand2Register.bNumber, opcodeRegister.opcode) && EMI94Comparator(operand1Register.bNumber, operand2Register.aNumber, opcodeRegister.opcode)) warrior.PushTask((PC + 2) % coreSize);
                            else warrior.PushTask((PC + 1) % coreSize);
                            break;
                        default:
                            return (ErrorState.UndefinedInstruction);
                    }
                    break;

                // SPL queues PC + 1 ahead of the new process at the A target, so the continuing
                // process runs before the split-off one.
                case (Opcode.SPL):
                    warrior.PushTask((PC + 1) % coreSize);
                    // Both pushes succeed only if the queue is still below maxProcesses after the
                    // first, and only then is the interface told of the added task. With
                    // maxProcesses 400 and 400 queued before the pop, the second push is dropped
                    // and nothing is reported.
                    if (warrior.TaskCount < maxProcesses) engineInterface.TaskChange(warrior.id, true);
                    warrior.PushTask((PC + operand1Read) % coreSize);
                    break;

                case (Opcode.NOP):
                    warrior.PushTask((PC + 1) % coreSize);
                    break;

                default:
                    return (ErrorState.UndefinedInstruction);
            }
            // The executed cell is painted in the warrior's color even when the process died on
            // DAT or a zero divisor; an UndefinedInstruction return skips this.
            engineInterface.Repaint(PC, warrior.color);
            return (ErrorState.Normal);
        }

        /// <summary>
        /// Computes one field's result for ADD, SUB, MUL, DIV and MOD; other opcodes give 0.
        /// </summary>
        private int EMI94Calculator(int operand1, int operand2, Opcode operation)
        {
            int result = 0;
            switch (operation)
            {
                case (Opcode.ADD):
                    // With fields in [0, coreSize) the sum stays below 2 * coreSize and one modulo
                    // brings it back: 7999 + 2 gives 1 with coreSize 8000.
                    result = (operand1 + operand2) % coreSize;
                    break;
                case (Opcode.SUB):
                    // Adding coreSize before the modulo keeps the result nonnegative, since C#'s %
                    // takes the dividend's sign: 3 - 5 with coreSize 8000 gives 7998.
                    result = (operand1 + coreSize - operand2) % coreSize;
                    break;
                case (Opcode.MUL):
                    // The product is taken as a long, since it overflows int for core sizes
                    // above 46340.
                    result = (int)((long)operand1 * operand2 % coreSize);
                    break;
                // The caller has ruled out a zero divisor; for operands in [0, coreSize) the
                // quotient and remainder are already in range.
                case (Opcode.DIV):
                    result = operand1 / operand2;
                    break;
                case (Opcode.MOD):
                    result = operand1 % operand2;
                    break;
            }
            return (result);
        }

        /// <summary>
        /// Two-value test per opcode: equality for JMZ and CMP, inequality for JMN, DJN and SNE,
        /// less-than for SLT; any other opcode gives false.
        /// </summary>
        private bool EMI94Comparator(int operand1, int operand2, Opcode operation)
        {
            bool result = false;
            switch (operation)
            {
                case (Opcode.JMZ):
                case (Opcode.CMP):
                    result = operand1 == operand2;
                    break;
                case (Opcode.JMN):
                case (Opcode.DJN):
                case (Opcode.SNE):
                    result = operand1 != operand2;
                    break;
                case (Opcode.SLT):
                    result = operand1 < operand2;
                    break;
            }
            return (result);
        }

        /// <summary>
        /// Whole-instruction test: CMP holds only when all six fields match, SNE when any differs;
        /// other opcodes give false.
        /// </summary>
        private bool EMI94InstructionComparator(Instruction operand1, Instruction operand2, Opcode operation)
        {
            bool result = false;
            switch (operation)
            {
                case (Opcode.CMP):
                    result = (operand1.opcode == operand2.opcode) && (operand1.modifier == operand2.modifier) && (operand1.aMode == operand2.aMode) && (operand1.bMode == operand2.bMode) && (operand1.aNumber == operand2.aNumber) && (operand1.bNumber == operand2.bNumber);
                    break;
                case (Opcode.SNE):
                    result = (operand1.opcode != operand2.opcode) || (operand1.modifier != operand2.modifier) || (operand1.aMode != operand2.aMode) || (operand1.bMode != operand2.bMode) || (operand1.aNumber != operand2.aNumber) || (operand1.bNumber != operand2.bNumber);
                    break;
            }
            return (result);
        }

        /// <summary>
        /// Runs the battle until one warrior remains, maxCycles rounds pass or the worker is
        /// cancelled. Each turn pops one task of the warrior at queuePointer and executes it, so
        /// every warrior runs one process per turn whatever its process count; a round ends each
        /// time the pointer wraps to 0.
        /// </summary>
        public void Start()
        {
            IsBusy = true;
            engineInterface.Started();
            byte queuePointer = 0;
            ErrorState errorState = ErrorState.Normal;
            // A battle with one or no warriors never enters the loop. As the loop needs two
            // warriors, one removal leaves at least one, so the modulo by Queues.Count below never
            // divides by zero.
            while (Queues.Count > 1 && !backgroundWorker.CancellationPending && cycles < maxCycles)
            {
                Warrior warrior = Queues[queuePointer];
                if (warrior.IsAlive())
                {
                    int PC = warrior.PopTask();
                    // Pauses SleepLimit milliseconds per executed instruction, except in step mode
                    // or at 0.
                    if (!step && 0 < SleepLimit) Thread.Sleep(SleepLimit);
                    // Only the latest result is kept; it is checked after the pointer moves.
                    errorState = EMI94(warrior, PC);
                }
                else
                {
                    // A warrior with no tasks left is removed; the pointer is moved back (from
                    // slot 0 to the last slot) so the increment below lands on the warrior that
                    // slid into this slot.
                    Queues.RemoveAt(queuePointer);
                    queuePointer = Convert.ToByte((queuePointer + Queues.Count - 1) % Queues.Count);
                }
                // Advances to the next warrior, wrapping to 0.
                queuePointer = Convert.ToByte((queuePointer + 1) % Queues.Count);
                // In step mode the worker is cancelled after a full round, ending the loop at its
                // next test.
                if (step && queuePointer == 0)
                {
                    backgroundWorker.CancelAsync();
                    IsBusy = false;
                    engineInterface.Finished();
                }
                // A wrap to 0 counts one round. Example: with three warriors, the one in slot 0
                // dying moves the pointer to 1 and then back to 0, so that turn also closes a
                // round.
                if (queuePointer == 0)
                {
                    cycles++;
                    engineInterface.Cycle();
                }
                // Any result other than Normal stops the battle: the worker is cancelled and the
                // interface is told the run finished and given the error.
                if (errorState != ErrorState.Normal)
                {
                    backgroundWorker.CancelAsync();
                    IsBusy = false;
                    engineInterface.Finished();
                    engineInterface.Error(errorState);
                }
            }
            // Reached when the loop ends for any reason.
            IsBusy = false;
            engineInterface.Finished();
        }

        /// <summary>
        /// Builds an engine with default settings, an empty core and a 25 ms pause; the worker
        /// allows cancellation, which Start's step and error handling use.
        /// </summary>
        public Engine()
        {
            randomizer = new Random();
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            LoadDefault();
            SleepLimit = 25;
            step = false;
            IsBusy = false;
        }
    }
}
