using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using Xunit;

// Engine.EngineInterface and Parser.conversion88 are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CorWX
{
    /// <summary>
    /// Records every call the engine makes to its host.
    /// </summary>
    public class Recorder : EngineInterface
    {
        public List<KeyValuePair<int, Color>> repaints = new List<KeyValuePair<int, Color>>();
        public List<KeyValuePair<byte, bool>> taskChanges = new List<KeyValuePair<byte, bool>>();
        public List<Engine.ErrorState> errors = new List<Engine.ErrorState>();
        public int started, finished, cycles;

        public void Repaint(int address, Color color) { repaints.Add(new KeyValuePair<int, Color>(address, color)); }
        public void TaskChange(byte warrior, bool increment) { taskChanges.Add(new KeyValuePair<byte, bool>(warrior, increment)); }
        public void Started() { started++; }
        public void Finished() { finished++; }
        public void Cycle() { cycles++; }
        public void Error(Engine.ErrorState error) { errors.Add(error); }

        /// <summary>
        /// How many cells were repainted in this colour: a warrior's colour marks each of its
        /// instructions executed.
        /// </summary>
        public int Painted(Color color)
        {
            return (repaints.FindAll(repaint => repaint.Value.Equals(color)).Count);
        }
    }

    /// <summary>
    /// A new engine for each test, joined to a recorder and a parser as the program joins them:
    /// source text, Parser.Parse, Engine.Loader, Engine.Start.
    /// </summary>
    public abstract class EngineTest
    {
        protected Engine engine;
        protected Recorder recorder;

        protected EngineTest()
        {
            recorder = new Recorder();
            Engine.EngineInterface = recorder;
            engine = new Engine();
            engine.SleepLimit = 0;
        }

        protected string Assemble(string source)
        {
            return (new StreamReader(Parse(source)).ReadToEnd());
        }

        protected Engine.ErrorState Load(string source)
        {
            return (engine.Loader(Parse(source)));
        }

        /// <summary>
        /// Loads a warrior that starts at its first line and returns where it was placed: the
        /// Loader's last repaint marks its first task.
        /// </summary>
        protected int LoadAt(string source)
        {
            Assert.Equal(Engine.ErrorState.Normal, Load(source));
            return (recorder.repaints[recorder.repaints.Count - 1].Key);
        }

        /// <summary>
        /// Fixed placement: warriors at 0, separation + 1, ...
        /// </summary>
        protected void Separate(int separation)
        {
            engine.SeparationModifier = 1;
            engine.Separation = separation;
            engine.RebuildCore();
        }

        /// <summary>
        /// Places the warriors at 0, separation + 1, ... and runs the battle on this thread.
        /// </summary>
        protected void Battle(int separation, params string[] warriors)
        {
            Separate(separation);
            foreach (string warrior in warriors)
                Assert.Equal(Engine.ErrorState.Normal, Load(warrior));
            engine.Start();
        }

        private Stream Parse(string source)
        {
            return (new Parser(engine).Parse(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(source)))));
        }
    }
}
