/*
 * Checks the Parser's output through Assemble: one line per instruction as opcode.modifier with
 * each operand's mode and a number relative to that line, CRLF between lines and the start offset
 * last. Malformed source must throw, with the message or exception type that the window reports.
 */
using System;
using Xunit;

namespace CorWX
{
    public class ParserTests : EngineTest
    {
        [Fact]
        public void AssemblesTheDwarf()
        {
            string source = "; the dwarf\nstep EQU 4\ntarget DAT.F #0, #0\nstart ADD.AB #step, target\n MOV.AB #0, @target\n JMP.A start\n ORG start\n END\n";

            // target is one line above ADD and two above MOV, hence -1 and -2; JMP gains a #0
            // B-operand and ORG start makes the start offset 1.
            Assert.Equal("DAT.F #0, #0\r\nADD.AB #4, $-1\r\nMOV.AB #0, @-2\r\nJMP.A $-2, #0\r\n1", Assemble(source));
        }

        [Fact]
        public void ReplacesOnlyWholeNamesInEquBodies()
        {
            // step2 becomes 4*2 = 8 and x becomes 9; the step inside step2 is left alone.
            Assert.Equal("DAT.F #0, #9\r\n0", Assemble("step EQU 4\nstep2 EQU step*2\nx EQU step2+1\n dat #x\n"));
        }

        [Theory]
        [InlineData(true, " add 1, 2", "ADD.F $1, $2\r\n")]
        [InlineData(false, " add 1, 2", "ADD.B $1, $2\r\n")]
        [InlineData(true, " slt 1, 2", "SLT.B $1, $2\r\n")]
        [InlineData(true, " mov #1, 2", "MOV.AB #1, $2\r\n")]
        [InlineData(true, " mov 1, #2", "MOV.B $1, #2\r\n")]
        [InlineData(true, " mov 1, 2", "MOV.I $1, $2\r\n")]
        [InlineData(true, " dat 5", "DAT.F #0, $5\r\n")]
        [InlineData(true, " jmp 1", "JMP.B $1, #0\r\n")]
        public void ChoosesTheDefaultModifier(bool conversion88, string source, string load)
        {
            try
            {
                Parser.conversion88 = conversion88;
                Assert.Equal(load + "0", Assemble(source));
            }
            finally
            {
                // The flag is static, so it is restored for the tests that follow.
                Parser.conversion88 = true;
            }
        }

        [Fact]
        public void KnowsTheEngineSettingsByName()
        {
            string source = " dat #CORESIZE-1, #MAXCYCLES\n dat #MAXLENGTH, #MAXPROCESSES\n dat #0, #MINDISTANCE\n";

            // These names read the engine's current settings, here its defaults.
            Assert.Equal("DAT.F #7999, #8000\r\nDAT.F #200, #400\r\nDAT.F #0, #200\r\n0", Assemble(source));
        }

        [Theory]
        [InlineData(" jmp nowhere\n", "Parse error: label not assigned")]
        [InlineData("lonely\n", "Parse error: opcode expected")]
        [InlineData(" dat #1 ! 2\n", "Parse error: illegal character")]
        [InlineData(" jmp\n", "Parse error: operand expected")]
        [InlineData(" dat #(1+2\n", "Parse error: expected ')'")]
        public void RefusesMalformedSource(string source, string message)
        {
            Assert.Equal(message, Assert.Throws<ApplicationException>(() => Assemble(source)).Message);
        }

        [Theory]
        [InlineData("twice dat 0\ntwice dat 1\n")]
        [InlineData("twice equ 1\ntwice equ 2\n dat 0\n")]
        public void RefusesANameDefinedTwice(string source)
        {
            Assert.Throws<ArgumentException>(() => Assemble(source));
        }
    }
}
