/*
 * Exercises a real Engine through the EngineTest base, which gives each test a fresh engine joined
 * to a Recorder. LoaderTests check where warriors are placed and which loads are refused;
 * BattleTests run whole battles and judge them by QueuesCount, the core's cells and the recorded
 * callbacks; SettingsTests check the setters and RebuildCore. Where a test changes no setting it
 * relies on the engine's defaults, among them an 8000-cell core.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace CorWX
{
    public class LoaderTests : EngineTest
    {
        [Fact]
        public void RandomPlacementKeepsMinDistanceUntilTheCoreIsFull()
        {
            // A 1000-cell core with a minimum distance of 100 fits at most ten warriors.
            engine.CoreSize = 1000;
            engine.MinDistance = 100;
            engine.RebuildCore();
            List<int> starts = new List<int>();
            // Loads until the engine refuses, recording each start, as LoadAt reads it, from the
            // last repaint.
            while (Load(" jmp 0\n") == Engine.ErrorState.Normal)
                starts.Add(recorder.repaints[recorder.repaints.Count - 1].Key);

            // Once full, the core keeps refusing with MinDistance, and no refused load added a
            // queue.
            Assert.Equal(Engine.ErrorState.MinDistance, Load(" jmp 0\n"));
            Assert.Equal(starts.Count, engine.QueuesCount);
            starts.Sort();
            // Across the core's end too: the last warrior keeps its distance from the first.
            starts.Add(starts[0] + engine.CoreSize);
            // Each gap, the wrapped one included, must be at least MinDistance.
            for (int i = 1; i < starts.Count; i++)
                Assert.True(starts[i] - starts[i - 1] >= engine.MinDistance, string.Join(", ", starts));
        }

        [Fact]
        public void RandomPlacementCanUseEveryGapAndEveryStart()
        {
            // After the first warrior at 0, the second one's gap is 499..501.
            engine.CoreSize = 1000;
            engine.MinDistance = 498;
            bool rightEnd = false;
            // Placement is random, so up to 100 rebuilds are tried; a second warrior at 501 shows
            // the far end of the range is reached.
            for (int round = 0; round < 100 && !rightEnd; round++)
            {
                engine.RebuildCore();
                LoadAt(" jmp 0\n");
                rightEnd = LoadAt(" jmp 0\n") == 501;
            }
            Assert.True(rightEnd);

            // A second warrior at 202..798 leaves a usable gap below it and one above it.
            engine.MinDistance = 100;
            bool above = false;
            for (int round = 0; round < 100 && !above; round++)
            {
                engine.RebuildCore();
                LoadAt(" jmp 0\n");
                int second = LoadAt(" jmp 0\n");
                // Passes once a third warrior lands above the second, so the gap above is shown
                // usable and not only the one below.
                above = 202 <= second && second <= 798 && second < LoadAt(" jmp 0\n");
            }
            Assert.True(above);
        }

        [Fact]
        public void FixedPlacementStepsBySeparation()
        {
            Separate(100);

            Assert.Equal(0, LoadAt(" jmp 0\n"));
            // Starts advance by separation + 1 whatever the previous warrior's length: this
            // two-cell warrior still leaves the next start at 202.
            Assert.Equal(101, LoadAt(" dat 0\n dat 0\n"));
            Assert.Equal(202, LoadAt(" jmp 0\n"));
        }

        [Fact]
        public void RefusesAWarriorThatBreaksALimit()
        {
            engine.MaxLength = 2;
            // Three instructions against a MaxLength of 2.
            Assert.Equal(Engine.ErrorState.MaxLength, Load(" dat 0\n dat 0\n dat 0\n"));

            engine.MaxLength = 200;
            Separate(1);
            // With separation 1, a three-instruction warrior does not fit between starts, and the
            // refusal names Separation.
            Assert.Equal(Engine.ErrorState.Separation, Load(" dat 0\n dat 0\n dat 0\n"));
            // Neither refusal left a warrior in the core.
            Assert.Equal(0, engine.QueuesCount);
        }

        [Theory]
        [InlineData("MOV.I $0, $1\r\n")]
        [InlineData("MOV.I $0")]
        [InlineData("FOO.I $0, $1\r\n0")]
        [InlineData("MOV.Q $0, $1\r\n0")]
        public void RefusesAMalformedLoad(string load)
        {
            // A load lists one instruction per line, ended by CRLF, then the start offset; these
            // lack the start line, lack the B-operand and start, or carry an unknown opcode or
            // modifier.
            Assert.Equal(Engine.ErrorState.UndefinedInstruction, engine.Loader(new MemoryStream(Encoding.ASCII.GetBytes(load))));
            Assert.Equal(0, engine.QueuesCount);
        }
    }

    public class BattleTests : EngineTest
    {
        [Fact]
        public void TheWarriorThatDiesLeavesTheOtherAlone()
        {
            // Warrior 0 executes its DAT at once and loses its only task, so warrior 1 is left
            // alone.
            Battle(100, " dat 0\n", " jmp 0\n");

            Engine.Warrior winner;
            Assert.Equal(1, engine.QueuesCount);
            Assert.True(engine.QueuesAtID(1, out winner));
            Assert.Contains(new KeyValuePair<byte, bool>(0, false), recorder.taskChanges);
            // Battle runs Start on this thread, which reports Started and Finished once each and
            // no error.
            Assert.Equal(1, recorder.started);
            Assert.Equal(1, recorder.finished);
            Assert.Empty(recorder.errors);
        }

        [Fact]
        public void AWarriorLoadedAfterADeathTakesANewIdAndColour()
        {
            Battle(100, " dat 0\n", " jmp 0\n");
            // The new warrior takes id 2, not the freed 0, since ids count loads since the
            // rebuild.
            Assert.Equal(Engine.ErrorState.Normal, Load("x spl x\n"));

            Engine.Warrior old, added;
            Assert.True(engine.QueuesAtID(1, out old));
            Assert.True(engine.QueuesAtID(2, out added));
            Assert.NotEqual(old.color, added.color);
        }

        [Fact]
        public void EveryWarriorKeepsItsTurnWhenTheFirstDies()
        {
            engine.MaxCycles = 3;
            // Warrior 0 dies in the first round; Painted counts executed instructions per colour,
            // so equal counts for ids 1 to 3 mean each kept its turn in all three cycles.
            Battle(100, " dat 0\n", "here jmp here\n", "here jmp here\n", "here jmp here\n");

            Assert.Equal(recorder.Painted(Engine.colors[1]), recorder.Painted(Engine.colors[2]));
            Assert.Equal(recorder.Painted(Engine.colors[1]), recorder.Painted(Engine.colors[3]));
        }

        [Fact]
        public void TwoLoopersTieAtMaxCycles()
        {
            engine.MaxCycles = 50;
            // Two endless loops end only at MaxCycles: 50 Cycle calls, and both queues are still
            // present.
            Battle(100, " jmp 0\n", " jmp 0\n");

            Assert.Equal(2, engine.QueuesCount);
            Assert.Equal(50, recorder.cycles);
        }

        [Fact]
        public void SplitAddsProcessesUpToMaxProcesses()
        {
            engine.MaxProcesses = 5;
            engine.MaxCycles = 20;
            // Each SPL 0 adds a task until MaxProcesses; going from the first task to 5 takes four
            // increments, all within 20 cycles.
            Battle(100, " spl 0\n jmp -1\n", " jmp 0\n");

            Engine.Warrior splitter;
            engine.QueuesAtID(0, out splitter);
            Assert.Equal(5, splitter.TaskCount);
            Assert.Equal(4, recorder.taskChanges.FindAll(change => change.Key == 0 && change.Value).Count);
        }

        [Fact]
        public void DivisionByZeroEndsTheProcess()
        {
            // DIV by the immediate 0 ends warrior 0's only task without the engine failing, so
            // warrior 1 survives.
            Battle(100, " div #0, 1\n jmp -1\n", " jmp 0\n");

            Engine.Warrior survivor;
            Assert.Equal(1, engine.QueuesCount);
            Assert.True(engine.QueuesAtID(1, out survivor));
            Assert.Contains(new KeyValuePair<byte, bool>(0, false), recorder.taskChanges);
        }

        [Theory]
        [InlineData(" jmn.f 2, 3\n dat 0\n jmp 0\n dat #0, #1\n")]
        [InlineData(" djn.f 2, 3\n dat 0\n jmp 0\n dat #1, #5\n")]
        public void JumpsWhenEitherFieldIsNonzero(string source)
        {
            // One field of the tested cell is zero (after DJN's decrement), the other is not.
            engine.MaxCycles = 5;
            // A jump lands on JMP 0 and loops, while no jump falls onto DAT 0 and dies, so two
            // queues after five cycles mean both forms jumped; DJN first turns #1, #5 into #0, #4.
            Battle(100, source, " jmp 0\n");

            Assert.Equal(2, engine.QueuesCount);
        }

        [Theory]
        [InlineData("start sne.f x, y\n dat 0\n jmp start\nx dat 1, 2\ny dat 1, 3\n end start\n", 2)]
        [InlineData("start sne.x x, y\n dat 0\n jmp start\nx dat 1, 2\ny dat 2, 3\n end start\n", 2)]
        [InlineData("start cmp.f x, y\n dat 0\n jmp start\nx dat 1, 2\ny dat 1, 3\n end start\n", 1)]
        public void SneSkipsWhenEitherPairDiffersAndCmpWhenBothAreEqual(string source, int left)
        {
            // One pair matches and the other differs: a skip lands on the loop, no skip on the dat.
            engine.MaxCycles = 5;
            // sne.f compares A with A and B with B, so 2 and 3 differ; sne.x compares x's A with
            // y's B, 1 with 3; cmp.f finds the B-numbers unequal, skips nothing and runs into DAT
            // 0, leaving one queue.
            Battle(100, source, " jmp 0\n");

            Assert.Equal(left, engine.QueuesCount);
        }

        [Fact]
        public void MultiplyKeepsTheProductInLargeCores()
        {
            engine.CoreSize = 100000;
            engine.MaxCycles = 1;
            // 99999 is -1 modulo 100000, so the product is 1; as 99999 * 99999 = 9,999,800,001 it
            // would overflow a 32-bit int, whose limit is 2,147,483,647.
            Battle(100, " mul.ab #99999, 1\n dat #0, #99999\n", " jmp 0\n");

            Assert.Equal(1, engine.CoreAt(1).bNumber);
        }

        [Fact]
        public void WriteLimitFoldsAnIndirectSum()
        {
            engine.ReadDistance = 400;
            engine.WriteDistance = 400;
            engine.MaxCycles = 1;
            // Warriors start at 0 and 4000. The MOV at 1 writes through ptr: -1 + 300 = 299, which
            // the 400-cell write limit turns into 299 - 400 = -101, landing at 1 - 101 = 7900
            // while cell 300 keeps its DAT.
            Battle(3999, "ptr dat #0, #300\nstart mov.i $0, @ptr\nend start\n", " jmp 0\n");

            Assert.Equal(Engine.Opcode.MOV, engine.CoreAt(7900).opcode);
            Assert.Equal(Engine.Opcode.DAT, engine.CoreAt(300).opcode);
        }

        [Fact]
        public void StepModeStopsAfterOneRound()
        {
            Separate(100);
            Load(" jmp 0\n");
            Load(" jmp 0\n");
            ManualResetEvent done = new ManualResetEvent(false);
            // Completion is reported on the worker's side, so an event hands it to this thread;
            // the wait gives up after 10 seconds.
            engine.backgroundWorker.RunWorkerCompleted += (sender, e) => done.Set();
            engine.step = true;
            // Cleared after loading so only the run's repaints are counted.
            recorder.repaints.Clear();

            engine.backgroundWorker.RunWorkerAsync();

            Assert.True(done.WaitOne(10000));
            // One round means one cycle, and each warrior's colour is painted once.
            Assert.Equal(1, recorder.cycles);
            Assert.Equal(1, recorder.Painted(Engine.colors[0]));
            Assert.Equal(1, recorder.Painted(Engine.colors[1]));
            Assert.False(engine.IsBusy);
        }
    }

    public class SettingsTests : EngineTest
    {
        [Fact]
        public void SettersFallBackToTheCoreSize()
        {
            engine.ReadDistance = 3000;
            engine.WriteDistance = 0;
            engine.MaxLength = 9000;

            // Values the setters refuse come back as the 8000-cell core size: 3000, 0 and 9000
            // alike.
            Assert.Equal(8000, engine.ReadDistance);
            Assert.Equal(8000, engine.WriteDistance);
            engine.ReadDistance = 0;
            Assert.Equal(8000, engine.ReadDistance);
            Assert.Equal(8000, engine.MaxLength);
        }

        [Fact]
        public void RebuildCoreFillsByInitialInstructionModifier()
        {
            Engine.Instruction mov = new Engine.Instruction();
            mov.opcode = Engine.Opcode.MOV;
            mov.modifier = Engine.Modifier.I;
            mov.bNumber = 7830;
            engine.InitialInstruction = mov;
            engine.RebuildCore();
            // The default fill puts the initial instruction in every cell.
            Assert.Equal(mov, engine.CoreAt(4321));

            Load(" spl 0\n");
            engine.InitialInstructionModifier = 1;
            engine.CoreSize = 9000;
            engine.RebuildCore();
            // With InitialInstructionModifier 1 and the core grown to 9000, the warrior's SPL at 0
            // remains after the rebuild, the new cells up to 8999 get the initial instruction and
            // all queues are removed.
            Assert.Equal(Engine.Opcode.SPL, engine.CoreAt(0).opcode);
            Assert.Equal(mov, engine.CoreAt(8999));
            Assert.Equal(0, engine.QueuesCount);

            // Random cells: every opcode, modifier, mode and number must be possible.
            engine.InitialInstructionModifier = 2;
            HashSet<int> opcodes = new HashSet<int>(), modifiers = new HashSet<int>(), modes = new HashSet<int>(), numbers = new HashSet<int>();
            // Ten rebuilds of 9000 random cells; every opcode, modifier and mode must appear, and
            // 8999 shows numbers reach the top of the range.
            for (int round = 0; round < 10; round++)
            {
                engine.RebuildCore();
                for (int i = 0; i < engine.CoreSize; i++)
                {
                    Engine.Instruction cell = engine.CoreAt(i);
                    opcodes.Add((int)cell.opcode);
                    modifiers.Add((int)cell.modifier);
                    modes.Add((int)cell.aMode);
                    modes.Add((int)cell.bMode);
                    numbers.Add(cell.aNumber);
                    numbers.Add(cell.bNumber);
                }
            }
            Assert.Equal(Engine.opcode.Length, opcodes.Count);
            Assert.Equal(Engine.modifier.Length, modifiers.Count);
            Assert.Equal(Engine.mode.Length, modes.Count);
            Assert.Contains(engine.CoreSize - 1, numbers);
        }
    }
}
