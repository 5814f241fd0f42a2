/*
 * Compiles warrior source text into fixed-format instruction lines by running a tokenizer over the
 * input and then five text-rewriting passes. Each pass writes its result to a fresh MemoryStream,
 * rewinds it, and hands it to the next pass through a new StreamReader and TokenStream. The first
 * pass gathers EQU definitions plus five engine constants, and the second pass substitutes them.
 * The third pass numbers instructions, records label positions and fills in defaults and
 * modifiers. The fourth pass evaluates operand expressions, and the fifth pass re-emits clean
 * lines followed by a trailing value. One Hashtable is shared by the passes: it holds EQU bodies
 * through the second pass, then label indices from the third pass to the fourth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace CorWX
{
    /// <summary>
    /// Parser and Expression Evaluator
    /// </summary>
    class Parser
    {
        #region Nestes Types
        /// <summary>
        /// Tokenizer (or Scanner)
        /// </summary>
        private class TokenStream
        {
            #region Fields

            /// <summary>
            /// Input reader
            /// </summary>
            private StreamReader reader;
            /// <summary>
            /// Curren Token
            /// </summary>
            private Token currentToken;
            #endregion

            #region Properties 
            /// <summary>
            /// Returns the Current Token.
            /// </summary>
            public Token CurrentToken
            {
                // Scan reads this property as context before it is replaced, to collapse repeated
                // line breaks and to decide whether a mode character is a mode.
                get { return currentToken; }
            }
            #endregion

            #region Methods (4)

            // Public Methods (1) 

            /// <summary>
            /// Returns the next token.
            /// </summary>
            /// <returns></returns>
            public Token Next()
            {
                // The order matters: Scan reads the old currentToken as context, and only then is
                // the field overwritten with the new token.
                currentToken = Scan(reader);
                // Every pass follows the same pattern: it inspects CurrentToken first and calls
                // Next afterwards, so the two must stay in step.
                return currentToken;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="TokenStream"/> class.
            /// </summary>
            /// <param name="reader">The reader.</param>
            public TokenStream(StreamReader reader)
            {
                this.reader = reader;
                // Scan looks at currentToken before any token exists, so it is seeded with EOF.
                // With EOF as context, a leading line break still yields an EOL, and a leading '#'
                // is not taken as a mode.
                currentToken = Token.FromLabel(Kind.EOF, "EOF");
                // Primes the stream so that CurrentToken already holds the first real token when a
                // pass begins its loop.
                Next();
            }

            // Private Methods (4) 

            /// <summary>
            /// Returns, wether test is a valid mode or not
            /// </summary>
            /// <param name="test"></param>
            /// <returns></returns>
            private bool IsMode(char test)
            {
                bool valid = false;
                // Walks the whole modes array; a match on any entry makes the character a mode
                // candidate.
                foreach (char modeChar in modes)
                {
                    if (modeChar == test)
                        valid = true;
                }
                return (valid);
            }
            /// <summary>
            /// Just read until our StreamReader is off a new line.
            /// (Commens ARE supported.)
            /// </summary>
            /// <param name="reader"></param>
            private void ScanComment(StreamReader reader)
            {
                // Stops before the line break rather than consuming it, so the next Scan iteration
                // still emits the EOL for a line that holds only a comment. The -1 test ends the
                // loop at the end of input.
                while (reader.Peek() != '\r' && reader.Peek() != '\n' && reader.Peek() != -1)
                {
                    reader.Read();
                }
            }

            /// <summary>
            /// returns the letters, digits and underscores from the current character on. 
            /// </summary>
            /// <param name="reader"></param>
            /// <returns></returns>
            private string ScanWord(StreamReader reader)
            {
                StringBuilder word = new StringBuilder();
                while (Char.IsLetterOrDigit((char)reader.Peek()) || reader.Peek() == '_')
                {
                    word.Append((char)reader.Read());
                }
                return (word.ToString());
            }

            /// <summary>
            /// return the number at the current position at the current StreamReader.
            /// e.g. 123
            /// </summary>
            /// <param name="reader"></param>
            /// <returns></returns>
            private int ScanNumber(TextReader reader)
            {
                // The caller has already checked that the current character is a digit. For "123"
                // the value goes 1, then 12, then 123. No sign is read here, because '-' is
                // scanned as its own token.
                int number = reader.Read() - '0';
                while (Char.IsDigit((char)reader.Peek()))
                {
                    number = (10 * number) + (reader.Read() - '0');
                }
                return number;
            }

            /// <summary>
            /// returns the next token.
            /// </summary>
            /// <param name="reader"></param>
            /// <returns></returns>
            private Token Scan(StreamReader reader)
            {
                // The loop only repeats for characters that produce no token: spaces, tabs,
                // comments and extra line breaks. Every other branch returns or throws.
                while (reader.Peek() != -1)
                {
                    if (Char.IsWhiteSpace((char)reader.Peek()))
                    {
                        char tmpChar = (char)reader.Read();
                        // A "\r" optionally followed by "\n", or a "\n" optionally followed by
                        // "\r", counts as one line break. If the previous token was already EOL,
                        // the break is swallowed, so blank lines produce only one EOL.
                        if (tmpChar == '\r')
                        {
                            if (reader.Peek() == '\n')
                                reader.Read();
                            // The label is always "\r\n" whatever the real break was, so later
                            // passes that write tokens back out emit CRLF line ends.
                            if (currentToken.kind != Kind.EOL)
                                return (Token.FromLabel(Kind.EOL, "\r\n"));
                        }
                        else if (tmpChar == '\n')
                        {
                            if (reader.Peek() == '\r')
                                reader.Read();
                            if (currentToken.kind != Kind.EOL)
                                return (Token.FromLabel(Kind.EOL, "\r\n"));
                        }
                    }
                    else if (reader.Peek() == ';')
                    {
                        // ';' starts a comment that runs to the end of the line; continue resumes
                        // scanning at the line break.
                        ScanComment(reader);
                        continue;
                    }
                    else
                    {
                        if (Char.IsLetter((char)reader.Peek()) || reader.Peek() == '_')
                        {
                            string word = ScanWord(reader);
                            // Only three-character words can be opcodes or pseudo opcodes; all
                            // other words become Label tokens with their original case. For
                            // example "mov" yields Opcode "MOV", while "start" stays Label
                            // "start".
                            if (word.Length == 3)
                            {
                                for (int i = 0; i < Engine.opcode.Length; i++)
                                {
                                    // The comparison is against the "G" format of each
                                    // Engine.opcode entry, using the uppercased word, so opcode
                                    // spelling is case-insensitive.
                                    if (Engine.opcode[i].ToString("G") == word.ToUpper())
                                        return (Token.FromLabel(Kind.Opcode, word.ToUpper()));
                                }

                                // "SEQ" is emitted as the opcode CMP, so later passes never see
                                // the name SEQ.
                                if (word.ToUpper() == "SEQ")
                                    return (Token.FromLabel(Kind.Opcode, "CMP"));

                                for (int i = 0; i < pseudoOpcode.Length; i++)
                                {
                                    if (pseudoOpcode[i].ToString("G") == word.ToUpper())
                                        return (Token.FromLabel(Kind.PseudoOpcode, word.ToUpper()));
                                }
                            }
                            // Reached by any word that matched nothing above; labels are
                            // case-sensitive when they are later looked up in the Hashtable.
                            return (Token.FromLabel(Kind.Label, word));
                        }
                        else if (reader.Peek() == '.')
                        {
                            // Consumes the dot first; the word after it is uppercased and returned
                            // with the dot, so ".ab" becomes Modifier ".AB".
                            reader.Read();
                            string word = ScanWord(reader);
                            for (int i = 0; i < Engine.modifier.Length; i++)
                            {
                                if (Engine.modifier[i].ToString("G") == word.ToUpper())
                                    return (Token.FromLabel(Kind.Modifier, "." + word.ToUpper()));
                            }
                        }
                        else if (IsMode((char)reader.Peek()) && (currentToken.kind == Kind.Opcode || currentToken.kind == Kind.Modifier || currentToken.kind == Kind.Comma))
                        {
                            // A mode character only counts as a mode right after an opcode,
                            // modifier or comma. So "MOV *2" gives Mode "*", while the '*' in
                            // "2*3" falls through to the operator switch as Multiplication. The
                            // other mode characters, used anywhere else, reach the default case
                            // and throw.
                            return (Token.FromLabel(Kind.Mode, char.ToString((char)reader.Read())));
                        }
                        else if (reader.Peek() == ',')
                        {
                            return (Token.FromLabel(Kind.Comma, char.ToString((char)reader.Read())));
                        }
                        else if (Char.IsDigit((char)reader.Peek()))
                        {
                            // Only non-negative literals come out of here; a leading '-' has
                            // already been returned as a Substraction token.
                            return (Token.FromValue(ScanNumber(reader)));
                        }
                        else
                        {
                            char operation = (char)reader.Read();
                            switch (operation)
                            {
                                case '+':
                                    return (Token.FromLabel(Kind.Addition, "+"));
                                case '-':
                                    return (Token.FromLabel(Kind.Substraction, "-"));
                                case '*':
                                    return (Token.FromLabel(Kind.Multiplication, "*"));
                                case '/':
                                    return (Token.FromLabel(Kind.Divison, "/"));
                                case '%':
                                    return (Token.FromLabel(Kind.Modulo, "%"));
                                case '(':
                                    return (Token.FromLabel(Kind.LeftParenthesis, "("));
                                case ')':
                                    return (Token.FromLabel(Kind.RightParenthesis, ")"));
                                default:
                                    // Any character not handled above stops the whole Parse call
                                    // with an ApplicationException.
                                    throw new ApplicationException("Parse error: illegal character");
                            }
                        }
                    }
                }
                // At end of input every call returns EOF, so the passes' loops, which test for
                // EOF, terminate.
                return (Token.FromLabel(Kind.EOF, "EOF"));
            }

            #endregion Methods

        }
        #endregion
        /// <summary>
        /// The enumeration PseudoOpcode.
        /// </summary>
        public enum PseudoOpcode
        {
            /// <summary>
            /// ORG
            /// </summary>
            ORG,
            /// <summary>
            /// EQU
            /// </summary>
            EQU,
            /// <summary>
            /// END
            /// </summary>
            END
        }

        /// <summary>
        /// The structure Token, which contains an value and a label.
        /// </summary>
        private struct Token
        {
            #region Properties (2)

            /// <summary>
            /// The label property.
            /// </summary>
            public readonly string label;
            /// <summary>
            /// The kind property.
            /// </summary>
            public readonly Kind kind;
            /// <summary>
            /// The value property.
            /// </summary>
            public readonly int value;

            #endregion Properties 

            #region Constructors (1)

            /// <summary>
            /// Initializes a new instance of the <see cref="Token"/>.
            /// </summary>
            /// <param name="value">The <paramref name="value"/> property of the <see cref="Token"/>.</param>
            private Token(int value)
            {
                // Number tokens get an empty label because ToString returns the value for this
                // kind.
                kind = Kind.Number;
                this.value = value;
                label = "";
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Token"/>.
            /// </summary>
            /// <param name="kind">The <paramref name="kind"/> property of the <see cref="Token"/>.</param>
            /// <param name="label">The <paramref name="label"/> property of the <see cref="Token"/>.</param>
            private Token(Kind kind, string label)
            {
                this.kind = kind;
                this.value = 0;
                this.label = label;
            }

            #endregion Constructors 

            #region Overrides (2)

            /// <summary>
            /// Casts the Token to a string, and return either the <see cref="value"/> or <see cref="label"/> property, depending
            /// the <see cref="kind"/> property.
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Numbers are written back as digits. A negative value is written with '-', which
                // rescans as a Substraction token followed by a Number; the fifth pass relies on
                // this.
                if (kind == Kind.Number)
                    return (value.ToString());
                else
                    return (label);
            }

            #endregion Overrides 

            #region Methods (2)

            // Public Methods (2) 

            /// <summary>
            /// Creates a new <see cref="Token"/>, and initializes it with the given parameter.
            /// </summary>
            /// <param name="value">The <paramref name="value"/> property of the <see cref="Token"/>.</param>
            /// <returns>The generated Token.</returns>
            public static Token FromValue(int value)
            {
                // Used only for scanned digits, so the values created here are never negative.
                return (new Token(value));
            }

            /// <summary>
            /// Creates a new <see cref="Token"/>, and initializes it with the given parameters..
            /// </summary>
            /// <param name="kind">The <paramref name="kind"/> property of the <see cref="Token"/>.</param>
            /// <param name="label">The <paramref name="label"/> property of the <see cref="Token"/>.</param>
            /// <returns></returns>
            public static Token FromLabel(Kind kind, string label)
            {
                return (new Token(kind, label));
            }

            #endregion Methods 
        }

        /// <summary>
        /// The enumeration Kind.
        /// </summary>
        private enum Kind
        {
            /// <summary>
            /// EOF
            /// </summary>
            EOF,
            /// <summary>
            /// EOL
            /// </summary>
            EOL,
            /// <summary>
            /// Addition
            /// </summary>
            Addition,
            /// <summary>
            /// Substraction
            /// </summary>
            Substraction,
            /// <summary>
            /// Multiplication
            /// </summary>
            Multiplication,
            /// <summary>
            /// Division
            /// </summary>
            Divison,
            /// <summary>
            /// Modulo
            /// </summary>
            Modulo,
            /// <summary>
            /// LeftParenthesis
            /// </summary>
            LeftParenthesis,
            /// <summary>
            /// RightParenthesis
            /// </summary>
            RightParenthesis,
            /// <summary>
            /// Number
            /// </summary>
            Number,
            /// <summary>
            /// Label
            /// </summary>
            Label,
            /// <summary>
            /// PseudoOpcode
            /// </summary>
            PseudoOpcode,
            /// <summary>
            /// Opcode
            /// </summary>
            Opcode,
            /// <summary>
            /// Modifier
            /// </summary>
            Modifier,
            /// <summary>
            /// Mode
            /// </summary>
            Mode,
            /// <summary>
            /// Comma
            /// </summary>
            Comma
        }

        #region Fields (5)

        /// <summary>
        /// Specifies the version of RedCode the parser parses. If <see langword="true"/>, it's Redcode '88, otherwise Redcode '86.
        /// </summary>
        public static bool conversion88 = true;
        /// <summary>
        /// The array of valid modes, which are recognized by the scanner.
        /// </summary>
        public static readonly char[] modes = { '#', '$', '*', '@', '{', '<', '}', '>' };
        /// <summary>
        /// The array of the 3 pseudo-opcodes CoreWars supports. 
        /// </summary>
        public static readonly PseudoOpcode[] pseudoOpcode = { PseudoOpcode.ORG, PseudoOpcode.EQU, PseudoOpcode.END };
        /// <summary>
        /// Used only by FirstPass, to supply the values of the predefined names such as CORESIZE.
        /// </summary>
        private Engine engine;
        #endregion Fields 

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="Parser"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        public Parser(Engine engine)
        {
            // Parse does not touch the engine beyond reading those five settings when it builds
            // the first-pass table.
            this.engine = engine;
        }

        #endregion Constructors 

        #region Methods (17)

        /// <summary>
        /// Converts the redcode 8.8 to redcode 9.4.
        /// </summary>
        /// <param name="opcode">The opcode.</param>
        /// <param name="aMode">The A mode.</param>
        /// <param name="bMode">The B mode.</param>
        /// <returns></returns>
        private string Convert88to94(string opcode, string aMode, string bMode)
        {
            // Chooses a modifier when the source gave none, from the opcode and the A and B modes
            // produced by the third pass. For example, MOV with A mode "#" gives ".AB", and ADD
            // $1, $2 gives ".F". DAT is always ".F", and any opcode not listed gets ".B".
            switch (opcode)
            {
                case "DAT":
                    return ".F";
                    
                case "MOV":
                case "CMP":
                case "SEQ":
                case "SNE":
                    // The '#' test on A comes first, so "MOV #1, #2" still gets ".AB".
                    if (aMode == "#")
                        return (".AB");
                    else if (bMode == "#")
                        return (".B");
                    else
                        return (".I");
                    

                case "ADD":
                case "SUB":
                case "MUL":
                case "DIV":
                case "MOD":
                    if (aMode == "#")
                        return (".AB");
                    else if (bMode == "#")
                        return (".B");
                    else
                        return (".F");                    

                case "SLT":
                    if (aMode == "#")
                        return (".AB");
                    else
                        return (".B");
                    

                default:
                    return (".B");
            }
        }
        /// <summary>
        /// Converts the redcode 8.6 to redcode 9.4.
        /// </summary>
        /// <param name="opcode">The opcode.</param>
        /// <param name="aMode">The A mode.</param>
        /// <param name="bMode">The B mode.</param>
        /// <returns></returns>
        private string Convert86to94(string opcode, string aMode, string bMode)
        {
            // Differs from Convert88to94 only for the arithmetic opcodes and SLT: these get ".AB"
            // when A is "#" and ".B" otherwise, never ".F". So ADD $1, $2 gives ".B" here.
            switch (opcode)
            {
                case "DAT":
                    return ".F";
                    

                case "MOV":
                case "CMP":
                case "SEQ":
                case "SNE":
                    if (aMode == "#")
                        return (".AB");
                    else if (bMode == "#")
                        return (".B");
                    else
                        return (".I");
                    

                case "ADD":
                case "SUB":
                case "MUL":
                case "DIV":
                case "MOD":
                case "SLT":
                    if (aMode == "#")
                        return (".AB");
                    else
                        return (".B");

                default:
                    return (".B");
            }
        }

        /// <summary>
        /// Parses the Stream of Warrior's Source Code and return the Warrior Mars 9.4 Code as Stream.
        /// </summary>
        /// <param name="streamReader">The stream reader.</param>
        /// <returns>The Mars 9.4 code as stream.</returns>
        public Stream Parse(StreamReader streamReader)
        {
            // One table, two meanings: EQU name to body text through SecondPass, which clears it,
            // then label to instruction index from ThirdPass until FourthPass clears it.
            Hashtable equTable = new Hashtable();
            // Shared by FirstPass and ThirdPass. FirstPass leaves it empty or throws, so ThirdPass
            // starts with no stale labels.
            List<string> labelStack = new List<string>();

            StreamReader tmpStreamReader = streamReader;
            // The constructor reads the first token at once, so the first pass starts on a valid
            // CurrentToken.
            TokenStream tmpTokenStream = new TokenStream(tmpStreamReader);
            Stream tmpStream;

            // Each pass returns its stream already rewound to position 0, which is why a new
            // reader can start reading it from the start.
            tmpStream = FirstPass(tmpTokenStream, equTable, labelStack);
            tmpStreamReader = new StreamReader(tmpStream);
            tmpTokenStream = new TokenStream(tmpStreamReader);

            tmpStream = SecondPass(tmpTokenStream, equTable);
            tmpStreamReader = new StreamReader(tmpStream);
            tmpTokenStream = new TokenStream(tmpStreamReader);

            tmpStream = ThirdPass(tmpTokenStream, equTable, labelStack);
            tmpStreamReader = new StreamReader(tmpStream);
            tmpTokenStream = new TokenStream(tmpStreamReader);

            tmpStream = FourthPass(tmpTokenStream, equTable);
            tmpStreamReader = new StreamReader(tmpStream);
            tmpTokenStream = new TokenStream(tmpStreamReader);

            // The result is the fifth pass's MemoryStream, positioned at its start: one
            // instruction per line, followed by the value from the last pseudo opcode expression.
            tmpStream = FifthPass(tmpTokenStream);

            return tmpStream;
        }

        /// <summary>
        /// Removes EQU lines and collects their bodies. Labels are moved onto the line of the
        /// instruction they precede, and ORG and END lines are kept. Tokens are written with spaces
        /// around them, so whole-token replacement works later.
        /// </summary>
        private Stream FirstPass(TokenStream tokenStream, Hashtable equTable, List<string> labelStack)
        {
            List<string[]> oldReplacedLabel = new List<string[]>();
            Stream newStream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(newStream);
            // The engine settings are seeded as ordinary name/body pairs, so source can use
            // CORESIZE and the others like EQU names. Their bodies are plain numbers without
            // padding spaces.
            oldReplacedLabel.Add(new string[2] { "CORESIZE", engine.CoreSize.ToString() });
            oldReplacedLabel.Add(new string[2] { "MAXCYCLES", engine.MaxCycles.ToString() });
            oldReplacedLabel.Add(new string[2] { "MAXLENGTH", engine.MaxLength.ToString() });
            oldReplacedLabel.Add(new string[2] { "MAXPROCESSES", engine.MaxProcesses.ToString() });
            oldReplacedLabel.Add(new string[2] { "MINDISTANCE", engine.MinDistance.ToString() });

            while (tokenStream.CurrentToken.kind != Kind.EOF)
            {
                switch (tokenStream.CurrentToken.kind)
                {
                    case Kind.Label:
                        // Labels are held back rather than written, so that they can be bound to a
                        // following EQU or placed in front of the following instruction. Labels on
                        // lines by themselves accumulate until one of those arrives.
                        labelStack.Add(tokenStream.CurrentToken.ToString());
                        break;

                    case Kind.PseudoOpcode:
                        // Every label pending before the EQU receives the same body. With "x"
                        // alone on one line and "y EQU 4" on the next, both x and y map to " 4 ".
                        if (tokenStream.CurrentToken.label == "EQU")
                        {
                            StringBuilder tmpEQU;
                            tmpEQU = new StringBuilder();
                            // Skips the EQU token itself, so only the right-hand side is
                            // collected.
                            tokenStream.Next();
                            while (tokenStream.CurrentToken.kind != Kind.EOL && tokenStream.CurrentToken.kind != Kind.EOF)
                            {
                                tmpEQU.Append(" " + tokenStream.CurrentToken.ToString() + " ");
                                tokenStream.Next();
                            }
                            foreach (string label in labelStack)
                            {
                                string[] tmpStr;
                                tmpStr = new string[2];
                                tmpStr[0] = label;
                                tmpStr[1] = tmpEQU.ToString();
                                oldReplacedLabel.Add(tmpStr);
                            }
                            labelStack.Clear();
                            // The EQU branch stops on the EOL without writing it, and the loop's
                            // Next then consumes it, so the EQU line leaves no trace in the
                            // output.
                            break;
                        }

                        // ORG and END lines are copied through. Any labels pending in front of
                        // them are discarded below rather than written.
                        while (tokenStream.CurrentToken.kind != Kind.EOL && tokenStream.CurrentToken.kind != Kind.EOF)
                        {
                            streamWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                            tokenStream.Next();
                        }

                        streamWriter.Write("\r\n");
                        labelStack.Clear();
                        break;

                    case Kind.Opcode:
                        foreach (string label in labelStack)
                        {
                            // Pending labels, even from earlier label-only lines, are written
                            // ahead of the opcode on the same output line. ThirdPass relies on
                            // this to bind them to this instruction.
                            streamWriter.Write(" " + label + " ");
                        }
                        labelStack.Clear();
                        while (tokenStream.CurrentToken.kind != Kind.EOL && tokenStream.CurrentToken.kind != Kind.EOF)
                        {
                            streamWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                            tokenStream.Next();
                        }
                        streamWriter.Write("\r\n");
                        break;

                    default:
                        // Mostly carries the EOL tokens of blank or label-only lines into the
                        // output.
                        streamWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                        break;
                }

                tokenStream.Next();
            }

            if (labelStack.Count != 0)
            {
                // A label with no following instruction or EQU, for example a trailing label at
                // the end of the source, is rejected here.
                throw (new ApplicationException("Parse error: opcode expected"));
            }

            // Replacing every pair once per entry lets definitions that refer to later or earlier
            // names resolve through nested references. Bodies are written as tokens with spaces
            // around them, so only a whole token is replaced: with A EQU 5 and AB EQU 7, "AB"
            // inside a body stays "AB".
            for (int j = 0; j < oldReplacedLabel.Count; j++)
            {
                for (int k = 0; k < oldReplacedLabel.Count; k++)
                {
                    StringBuilder tmpEquatedLabel = new StringBuilder(oldReplacedLabel[k][1]);
                    // Trace: with A EQU B+1, A's body is " B  +  1 ". When j reaches B's entry,
                    // with body " 2 ", A's body becomes " 2  +  1 ".
                    tmpEquatedLabel.Replace(" " + oldReplacedLabel[j][0] + " ", " " + oldReplacedLabel[j][1] + " ");
                    oldReplacedLabel[k][1] = tmpEquatedLabel.ToString();
                }
            }

            for (int j = 0; j < oldReplacedLabel.Count; j++)
            {
                // Hashtable.Add throws on a duplicate key. So defining the same name twice, or
                // defining an EQU named CORESIZE in the same case, fails here.
                equTable.Add(oldReplacedLabel[j][0], oldReplacedLabel[j][1]);
            }

            streamWriter.Flush();
            // Rewinds so that the next StreamReader reads from the start; the writer has been
            // flushed just above.
            newStream.Seek(0, SeekOrigin.Begin);

            return (newStream);
        }

        /// <summary>
        /// Replaces each Label token that names an EQU with its fully expanded body. One level of
        /// substitution is enough because FirstPass already resolved bodies that refer to other
        /// names. All other tokens are copied with spaces.
        /// </summary>
        private Stream SecondPass(TokenStream tokenStream, Hashtable equTable)
        {
            Stream warriorCode = new MemoryStream();
            StreamWriter warriorWriter = new StreamWriter(warriorCode);

            while (tokenStream.CurrentToken.kind != Kind.EOF)
            {
                if (tokenStream.CurrentToken.kind == Kind.Label && equTable.Contains(tokenStream.CurrentToken.ToString()))
                {
                    warriorWriter.Write(" " + equTable[tokenStream.CurrentToken.ToString()] + " ");
                }
                else
                    warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                tokenStream.Next();
            }
            // Guarantees that the last line ends in EOL, because ThirdPass only emits an
            // instruction when it sees an EOL.
            warriorWriter.Write("\r\n");
            // Empties the table so that ThirdPass can reuse it for label-to-instruction indices.
            equTable.Clear();
            warriorWriter.Flush();
            warriorCode.Seek(0, SeekOrigin.Begin);
            return (warriorCode);
        }

        /// <summary>
        /// Builds one normalized instruction per line and records in the table the zero-based
        /// instruction index of every label that precedes an opcode. Operand expressions are kept
        /// as text for FourthPass to evaluate. The comma variable tells A operand tokens apart from
        /// B operand tokens.
        /// </summary>
        private Stream ThirdPass(TokenStream tokenStream, Hashtable labelTable, List<string> labelStack)
        {
            string opcode = "";
            string modifier = "";
            string aModeString = "";
            StringBuilder aValue = new StringBuilder();
            string bModeString = "";
            StringBuilder bValue = new StringBuilder();
            string comma = "";
            int counter = 0;

            Stream warriorCode = new MemoryStream();
            StreamWriter warriorWriter = new StreamWriter(warriorCode);

            while (tokenStream.CurrentToken.kind != Kind.EOF)
            {
                switch (tokenStream.CurrentToken.kind)
                {
                    case Kind.Label:
                        // Before an opcode, a label is a definition; after an opcode, it is part
                        // of an operand expression and is kept for FourthPass.
                        if (opcode == "")
                            labelStack.Add(tokenStream.CurrentToken.ToString());
                        else
                            if (comma == "")
                                aValue.Append(" " + tokenStream.CurrentToken.ToString() + " ");
                            else
                                bValue.Append(" " + tokenStream.CurrentToken.ToString() + " ");
                        break;

                    case Kind.PseudoOpcode:
                        // Pseudo opcode lines are copied as they are. The loop stops on the EOL
                        // without handling it, and the Next at the end of the loop skips it, so
                        // the explicit CRLF below replaces it.
                        while (tokenStream.CurrentToken.kind != Kind.EOL && tokenStream.CurrentToken.kind != Kind.EOF)
                        {
                            warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                            tokenStream.Next();
                        }

                        warriorWriter.Write("\r\n");
                        break;

                    case Kind.Opcode:
                        foreach (string label in labelStack)
                        {
                            // Binds every pending label to this instruction's index; counter only
                            // advances on opcodes, so pseudo lines take no index. A label defined
                            // twice makes Hashtable.Add throw.
                            labelTable.Add(label, counter);
                        }
                        counter++;
                        labelStack.Clear();
                        opcode = tokenStream.CurrentToken.ToString();
                        break;

                    case Kind.Modifier:
                        modifier = tokenStream.CurrentToken.ToString();
                        break;

                    case Kind.Mode:
                        if (comma == "")
                        {
                            aModeString = tokenStream.CurrentToken.ToString();
                        }
                        else
                        {
                            bModeString = tokenStream.CurrentToken.ToString();
                        }
                        break;

                    case Kind.Comma:
                        comma = tokenStream.CurrentToken.ToString();
                        break;

                    case Kind.EOL:
                        if (opcode != "")
                        {
                            if (aValue.ToString() == "")
                            {
                                // An instruction with no A operand at all, such as a bare opcode,
                                // is rejected.
                                throw (new ApplicationException("Parse error: operand expected"));
                            }

                            if (aModeString == "")
                            {
                                aModeString = "$";
                            }

                            if (comma == "")
                            {
                                comma = ",";
                            }

                            if (bValue.ToString() == "")
                            {
                                // A missing B operand defaults to "#0" for every opcode except
                                // DAT.
                                bModeString = "#";
                                bValue.Append("0");

                                // if single DAT
                                if (opcode == "DAT")
                                {
                                    // A DAT with one operand has that operand moved to B, and A
                                    // becomes "#0". For "DAT 5", A mode first defaults to "$",
                                    // then B becomes "$" with " 5 " and A becomes "#0".
                                    bModeString = aModeString;
                                    bValue.Replace(bValue.ToString(), aValue.ToString());
                                    aModeString = "#";
                                    aValue.Replace(aValue.ToString(), "0");
                                }
                            }

                            if (bModeString == "")
                            {
                                bModeString = "$";
                            }

                            // A modifier written in the source is kept as it is; only a missing
                            // one is derived, using the rules selected by the static conversion88
                            // flag.
                            if (modifier == "")
                            {
                                if (conversion88)
                                    modifier = Convert88to94(opcode, aModeString, bModeString);
                                else
                                    modifier = Convert86to94(opcode, aModeString, bModeString);
                            }

                            // Produces, for example, "DAT.F #0, $ 5 " followed by CRLF. The
                            // operand texts may still contain labels and operators.
                            warriorWriter.Write(opcode + modifier + " " + aModeString + aValue.ToString() + comma + " " +
                                                bModeString + bValue.ToString() + "\r\n");

                            // Clears all per-instruction state so the next line starts empty; the
                            // StringBuilders are cleared in place and reused.
                            opcode = "";
                            modifier = "";
                            aModeString = "";
                            aValue.Remove(0, aValue.Length);
                            comma = "";
                            bModeString = "";
                            bValue.Remove(0, bValue.Length);
                        }
                        else
                            warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                        break;

                    default:
                        // Operators, numbers and parentheses join whichever operand is current.
                        // Outside an instruction, such as an EOL on a blank line, tokens are
                        // copied through.
                        if (opcode != "" && comma == "")
                        {
                            aValue.Append(" " + tokenStream.CurrentToken.ToString() + " ");
                        }
                        else if (opcode != "" && comma != "")
                        {
                            bValue.Append(" " + tokenStream.CurrentToken.ToString() + " ");
                        }
                        else
                            warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                        break;
                }

                tokenStream.Next();
            }

            warriorWriter.Flush();
            warriorCode.Seek(0, SeekOrigin.Begin);
            return (warriorCode);
        }

        /// <summary>
        /// Replaces every operand expression with its integer value. Each case advances the token
        /// stream itself, because Expression leaves the stream on the token that follows the
        /// expression. Pseudo opcodes are not written; their expression value is kept in valueTmp.
        /// </summary>
        private Stream FourthPass(TokenStream tokenStream, Hashtable labelTable)
        {
            int valueTmp = 0;
            // Starts at -1 so that the first opcode makes it 0, matching the indices ThirdPass
            // stored in the table.
            int instructionLine = -1;
            bool isPseudo = false;

            Stream warriorCode = new MemoryStream();
            StreamWriter warriorWriter = new StreamWriter(warriorCode);

            while (tokenStream.CurrentToken.kind != Kind.EOF)
            {
                switch (tokenStream.CurrentToken.kind)
                {
                    case Kind.PseudoOpcode:
                        // Only the pseudo opcode token is dropped; its expression is evaluated
                        // below, and its EOL is still copied.
                        isPseudo = true;
                        tokenStream.Next();
                        break;

                    case Kind.Opcode:
                        isPseudo = false;
                        instructionLine++;
                        warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                        tokenStream.Next();
                        break;

                    case Kind.Addition:
                    case Kind.Substraction:
                    case Kind.LeftParenthesis:
                    case Kind.Number:
                    case Kind.Label:
                        if (isPseudo)
                        {
                            valueTmp = Expression(tokenStream, labelTable, 0);
                        }
                        else
                        {
                            // Labels become offsets from this instruction: a label at index 5
                            // referenced from instruction 2 evaluates to 3.
                            int tmpValue = Expression(tokenStream, labelTable, instructionLine);
                            warriorWriter.Write(" " + tmpValue.ToString() + " ");
                        }
                        // After an operand only a comma or the end of a line or input may follow.
                        // For example, "1 2" with no operator between them throws here.
                        if (tokenStream.CurrentToken.kind != Kind.EOF && tokenStream.CurrentToken.kind != Kind.EOL && tokenStream.CurrentToken.kind != Kind.Comma)
                        {
                            throw (new ApplicationException("Parse error: comma/EOL/EOF expected"));
                        }
                        break;

                    default:
                        warriorWriter.Write(" " + tokenStream.CurrentToken.ToString() + " ");
                        tokenStream.Next();
                        break;
                }
            }

            labelTable.Clear();

            // Appends "%" followed by the pseudo value as a last line; FifthPass turns it into a
            // bare number at the end of the output. If no pseudo expression was seen, the value is
            // 0.
            warriorWriter.Write("\r\n%" + valueTmp.ToString());

            warriorWriter.Flush();
            warriorCode.Seek(0, SeekOrigin.Begin);
            return (warriorCode);
        }

        /// <summary>
        /// Rebuilds each instruction from tokens that are by now only opcodes, modifiers, modes,
        /// commas and numbers, and writes lines such as "MOV.I $1, $2". Any other token kind
        /// throws. The first number on a line fills A and the second fills B.
        /// </summary>
        private Stream FifthPass(TokenStream tokenStream)
        {
            int factor = 1;
            string opcode = "";
            string modifier = "";
            string aMode = "";
            string a = "";
            string comma = "";
            string bMode = "";
            string b = "";
            Stream warriorCode = new MemoryStream();
            StreamWriter warriorWriter = new StreamWriter(warriorCode);

            while (tokenStream.CurrentToken.kind != Kind.EOF)
            {
                switch (tokenStream.CurrentToken.kind)
                {
                    case Kind.Opcode:
                        opcode = tokenStream.CurrentToken.ToString();
                        break;

                    case Kind.Modifier:
                        modifier = tokenStream.CurrentToken.ToString();
                        break;

                    case Kind.Mode:
                        if (comma == "")
                        {
                            aMode = tokenStream.CurrentToken.ToString();
                        }
                        else
                        {
                            bMode = tokenStream.CurrentToken.ToString();
                        }
                        break;

                    case Kind.Substraction:
                        // FourthPass writes negative values with a '-', which rescans as a
                        // separate token; the sign is held here and applied to the next number.
                        // For " -1 " this gives a = "-1".
                        factor = -1;
                        break;

                    case Kind.Number:
                        if (a == "")
                        {
                            a = (factor * tokenStream.CurrentToken.value).ToString();
                        }
                        else
                        {
                            b = (factor * tokenStream.CurrentToken.value).ToString();
                        }
                        factor = 1;
                        break;

                    case Kind.EOL:
                        // Blank lines, which have no opcode, produce no output.
                        if (opcode != "")
                        {
                            warriorWriter.Write(opcode + modifier + " " + aMode + a + comma + " " +
                                                bMode + b + "\r\n");
                            opcode = "";
                            modifier = "";
                            aMode = "";
                            a = "";
                            comma = "";
                            bMode = "";
                            b = "";
                        }
                        break;

                    case Kind.Modulo:
                        // Consumes the number after '%' and writes its digits with no line break.
                        // The loop's Next below then skips past it.
                        warriorWriter.Write(tokenStream.Next().value);
                        break;

                    case Kind.Comma:
                        comma = ",";
                        break;

                    default:
                        // A label, operator or parenthesis reaching this point means FourthPass
                        // did not reduce an operand to a plain number.
                        throw (new ApplicationException("Parse error: wrong syntax"));
                }
                tokenStream.Next();
            }

            warriorWriter.Flush();
            warriorCode.Seek(0, SeekOrigin.Begin);
            return (warriorCode);
        }


        private int Expression(TokenStream tokenStream, Hashtable labelTable, int instructionLine)
        {
            // Grammar entry point: an expression is a Term followed by any number of "+ Term" or
            // "- Term". The token stream is left on the first token that does not belong to the
            // expression.
            return ExpressionOperation(Term(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine);
        }

        private int ExpressionOperation(int value, TokenStream tokenStream, Hashtable labelTable, int instructionLine)
        {
            switch (tokenStream.CurrentToken.kind)
            {
                case Kind.Addition:
                    tokenStream.Next();
                    // Folds left by passing the running total into the recursive call, so "2-3-4"
                    // goes 2-3 = -1, then -1-4 = -5.
                    return (ExpressionOperation(value + Term(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine));

                case Kind.Substraction:
                    tokenStream.Next();
                    return (ExpressionOperation(value - Term(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine));

                default:
                    return (value);
            }
        }

        /// <summary>
        /// A term is a Factor followed by any number of "*", "/" or "%" factors; it binds tighter
        /// than Expression's "+" and "-".
        /// </summary>
        private int Term(TokenStream tokenStream, Hashtable labelTable, int instructionLine)
        {
            return TermOperation(Factor(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine);
        }

        private int TermOperation(int value, TokenStream tokenStream, Hashtable labelTable, int instructionLine)
        {
            switch (tokenStream.CurrentToken.kind)
            {
                case Kind.Multiplication:
                    tokenStream.Next();
                    return (TermOperation(value * Factor(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine));

                case Kind.Divison:
                    tokenStream.Next();
                    // This is int division, so it truncates toward zero (7/2 gives 3), and a zero
                    // divisor throws DivideByZeroException.
                    return (TermOperation(value / Factor(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine));

                case Kind.Modulo:
                    tokenStream.Next();
                    return (TermOperation(value % Factor(tokenStream, labelTable, instructionLine), tokenStream, labelTable, instructionLine));

                default:
                    return (value);
            }
        }

        private int Factor(TokenStream tokenStream, Hashtable labelTable, int instructionLine)
        {
            int factor = 1;
            int value = 0;

            // At most one sign is taken; "--1" reaches the switch with a '-' token and throws
            // "expected number or '('".
            if (tokenStream.CurrentToken.kind == Kind.Addition)
            {
                tokenStream.Next();
                factor = 1;
            }
            else if (tokenStream.CurrentToken.kind == Kind.Substraction)
            {
                tokenStream.Next();
                factor = -1;
            }

            switch (tokenStream.CurrentToken.kind)
            {
                case Kind.Label:
                    if (labelTable.Contains(tokenStream.CurrentToken.ToString()))
                    {
                        value = int.Parse(labelTable[tokenStream.CurrentToken.ToString()].ToString());
                    }
                    else
                    {
                        throw (new ApplicationException("Parse error: label not assigned"));
                    }
                    value = value - instructionLine;
                    tokenStream.Next();
                    return (factor * value);

                case Kind.Number:
                    value = tokenStream.CurrentToken.value;
                    tokenStream.Next();
                    return (factor * value);

                case Kind.LeftParenthesis:
                    tokenStream.Next();
                    // Parentheses recurse into a full Expression. The sign read before the
                    // parenthesis applies to the whole group: "-(2+3)" gives -5.
                    value = Expression(tokenStream, labelTable, instructionLine);
                    if (tokenStream.CurrentToken.kind != Kind.RightParenthesis)
                    {
                        throw (new ApplicationException("Parse error: expected ')'"));
                    }
                    tokenStream.Next();
                    return (factor * value);

                default:
                    throw (new ApplicationException("Parse error: expected number or '('"));
            }
        }

        #endregion Methods 
    }
}
