/*
 * Defines the numeric symbol ids of an HTML grammar and a lexer that produces Token objects.
 * HtmlLexer tells its base class which ids mean end of input and error, and supplies recognizer
 * data from GetRecognizer. It overrides CreateSymbol so that the symbols it builds are Tokens.
 * Server-side ASP and PHP tag tokens are treated as skipped in two places, Token.Initialize and
 * HtmlLexer.IsSkipable, and both name the same two types.
 */
#region using Directives

using System;
using jallaTia.devCC.Runtime;

#endregion

namespace jallaTia.Web.HtmlFixer.Grammar
{
    /// <summary>
    /// Ids after DOCTYPE are implicit: SERVER_ASP_TAG is 5 and each later member adds one, so
    /// TEXTWITHLESSTHAN is 17. Inserting a member before it would push that last id to 18, which is
    /// NonTerminalType.TagList, and the two id sets would collide.
    /// </summary>
    public enum TokenType
    {
        EOF = 1, //symbols
        DOCTYPE = 4, //tokens
        SERVER_ASP_TAG, //tokens
        SERVER_PHP_TAG, //tokens
        SCRIPT_FULL, //tokens
        SCRIPT_START, //tokens
        STYLE_FULL, //tokens
        STYLE_START, //tokens
        CDATA_FULL, //tokens
        CDATA_START, //tokens
        TAG_START, //tokens
        COMMENT, //tokens
        TAG_END, //tokens
        TEXTWITHOUTLESSTHAN, //tokens
        TEXTWITHLESSTHAN, //tokens
        ERROR = int.MaxValue
    }

    /// <summary>
    /// These ids share one number space with the token ids.
    /// </summary>
    public enum NonTerminalType
    {
        StartProduction = 2,
        TagList = 18,
        Tag = 19,
        TagStart = 20,
        TagDocType = 21,
        TagEnd = 22,
        TagScript = 23,
        TagStyle = 24,
        TagCDATA = 25,
        TagComment = 26,
        TagText = 27,
        Tag_Star = 29
    }

    public class Token : Symbol
    {
        #region  Members
        internal TokenType m_tokenType;
        #endregion

        #region Constructors
        /// <summary>
        /// The raw id is cast straight to TokenType with no range check, so an id with no named
        /// member still builds a Token, and Initialize then leaves LexerSkip untouched.
        /// </summary>
        public Token(int tokenId, int[] allIds, string tokenText) : base(tokenId, allIds, tokenText)
        {
            IsTerminal = true;
            m_tokenType = (TokenType) tokenId;
            Initialize();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Setting this after construction does not rerun Initialize, so LexerSkip keeps the value
        /// chosen for the constructor's id.
        /// </summary>
        public TokenType TokenType
        {
            get => m_tokenType;
            set => m_tokenType = value;
        }
        #endregion

        #region Methods
        internal void Initialize()
        {
            switch (m_tokenType)
            {
                case TokenType.SERVER_PHP_TAG:
                case TokenType.SERVER_ASP_TAG:
                {
                    LexerSkip = true;
                    break;
                }
            }
        }

        #region  System.Object Overrides
        /// <summary>
        /// Concatenating with "" turns a null Value into an empty string, and ReadLine keeps only
        /// the first line. For example, a TAG_START with Value "&lt;p&gt;\nhi" prints
        /// "Token:TAG_START [&lt;p&gt;]".
        /// </summary>
        public override String ToString()
        {
            return string.Format("Token:{0} [{1}]", m_tokenType, new System.IO.StringReader("" + Value).ReadLine());
        }
        #endregion

        #endregion
    }

    public class HtmlLexer : Lexer
    {
        #region Constructors
        /// <summary>
        /// With these settings the base lexer uses id 1 for end of input and int.MaxValue for
        /// errors, matching TokenType.EOF and TokenType.ERROR.
        /// </summary>
        public HtmlLexer()
        {
            EofToken = (int) TokenType.EOF;
            ErrorToken = (int) TokenType.ERROR;
        }
        #endregion

        #region Methods
        /// <summary>
        /// This must list the same types as Token.Initialize. If the two lists drift apart, the
        /// lexer's skip decision and the token's LexerSkip flag disagree.
        /// </summary>
        protected override bool IsSkipable(int tokenId)
        {
            switch ((TokenType) tokenId)
            {
                case TokenType.SERVER_ASP_TAG:
                case TokenType.SERVER_PHP_TAG:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every symbol id passed in becomes a Token, so the TokenType cast and the skip setup in
        /// its constructor run for each one.
        /// </summary>
        public override Symbol CreateSymbol(int symbolId, int[] allIds, string tokenText)
        {
            return new Token(symbolId, allIds, tokenText);
        }
        #endregion

        /// <summary>
        /// All 23 slots, indices 0 to 22, are filled, so the returned array holds no null entries.
        /// </summary>
        protected override string[] GetRecognizer()
        {
            var recog = new string[23];
            recog[0] = "EAAAABEAAAAXXEcoPFteQS1aYS16XyVcIVw/LzxdPykGU1lTVEVNEAAAAAdcR1tePF0rBlNZU1RFTQ8AAAAfXEc8Wy9dKyg/";
            recog[1] =
                "PHRhZ25hbWU+W1x3OlwuXSspXHMqPgZTWVNURU0OAAAAHlxHPCEtLSg/PGNvbW1lbnQ+KFteLV0qLSkpKj8tPgZTWVNURU0N";
            recog[2] =
                "AAAAzwFcRzwoPzx0YWduYW1lPlshPyVdP1tcdzpcLl0rKShccysoPzxhdHRybmFtZT5cd1stXHc6XSopKFxzKj1ccyoiKD88";
            recog[3] =
                "YXR0cnZhbD5bXiJdKikifFxzKj1ccyonKD88YXR0cnZhbD5bXiddKiknfFxzKj1ccyooPzxhdHRydmFsPjwlIy4qPyU+KXxc";
            recog[4] =
                "cyo9XHMqKD88YXR0cnZhbD5bXlxzPl0qKXwoPzxhdHRydmFsPlxzKj8pKSkqXHMqKD88ZW1wdHk+WyE/JS9cXF0pPz4GU1lT";
            recog[5] =
                "VEVNDAAAAB5cRzwhXFs/W0NjXVtEZF1bQWFdW1R0XVtBYV1cWz8GU1lTVEVNCwAAADJcRzwhXFs/W0NjXVtEZF1bQWFdW1R0";
            recog[6] =
                "XVtBYV1cWz8oPzxjb250ZW50Pi4qPylcXVxdPgZTWVNURU0KAAAAyQFcRzxbU3NdW1R0XVtZeV1bTGxdW0VlXShccysoPzxh";
            recog[7] =
                "dHRybmFtZT5cd1stXHc6XSopKFxzKj1ccyoiKD88YXR0cnZhbD5bXiJdKikifFxzKj1ccyonKD88YXR0cnZhbD5bXiddKikn";
            recog[8] =
                "fFxzKj1ccyooPzxhdHRydmFsPjwlIy4qPyU+KXxccyo9XHMqKD88YXR0cnZhbD5bXlxzPl0qKXwoPzxhdHRydmFsPlxzKj8p";
            recog[9] =
                "KSkqXHMqKD88ZW1wdHk+WyE/JS9cXF0pPz4GU1lTVEVNCQAAAO8BXEc8W1NzXVtUdF1bWXldW0xsXVtFZV0oXHMrKD88YXR0";
            recog[10] =
                "cm5hbWU+XHdbLVx3Ol0qKShccyo9XHMqIig/PGF0dHJ2YWw+W14iXSopInxccyo9XHMqJyg/PGF0dHJ2YWw+W14nXSopJ3xc";
            recog[11] =
                "cyo9XHMqKD88YXR0cnZhbD48JSMuKj8lPil8XHMqPVxzKig/PGF0dHJ2YWw+W15ccz5dKil8KD88YXR0cnZhbD5ccyo/KSkp";
            recog[12] =
                "KlxzKig/PGVtcHR5PlshPyUvXFxdKT8+KD88Y29udGVudD4uKj8pPC9bU3NdW1R0XVtZeV1bTGxdW0VlXT4GU1lTVEVNCAAA";
            recog[13] =
                "AM0BXEc8W1NzXVtDY11bUnJdW0lpXVtQcF1bVHRdKFxzKyg/PGF0dHJuYW1lPlx3Wy1cdzpdKikoXHMqPVxzKiIoPzxhdHRy";
            recog[14] =
                "dmFsPlteIl0qKSJ8XHMqPVxzKicoPzxhdHRydmFsPlteJ10qKSd8XHMqPVxzKig/PGF0dHJ2YWw+PCUjLio/JT4pfFxzKj1c";
            recog[15] =
                "cyooPzxhdHRydmFsPlteXHM+XSopfCg/PGF0dHJ2YWw+XHMqPykpKSpccyooPzxlbXB0eT5bIT8lL1xcXSk/PgZTWVNURU0H";
            recog[16] =
                "AAAA9wFcRzxbU3NdW0NjXVtScl1bSWldW1BwXVtUdF0oXHMrKD88YXR0cm5hbWU+XHdbLVx3Ol0qKShccyo9XHMqIig/PGF0";
            recog[17] =
                "dHJ2YWw+W14iXSopInxccyo9XHMqJyg/PGF0dHJ2YWw+W14nXSopJ3xccyo9XHMqKD88YXR0cnZhbD48JSMuKj8lPil8XHMq";
            recog[18] =
                "PVxzKig/PGF0dHJ2YWw+W15ccz5dKil8KD88YXR0cnZhbD5ccyo/KSkpKlxzKig/PGVtcHR5PlshPyUvXFxdKT8+KD88Y29u";
            recog[19] =
                "dGVudD4uKj8pPC9bU3NdW0NjXVtScl1bSWldW1BwXVtUdF0+BlNZU1RFTQYAAAAcXEc8XD8oPyFbIyRdKSgoW15cP10qKVw/";
            recog[20] = "KSo/PgZTWVNURU0FAAAAGVxHPCUoPyFbIyRdKSgoW14lXSopJSkqPz4GU1lTVEVNBAAAAClcRzwhXHMqW0RkXVtPb11bQ2Nd";
            recog[21] =
                "W1R0XVtZeV1bUHBdW0VlXVtePl0qPgZTWVNURU3///9/AAdkZWZhdWx0AQAAAAAHZGVmYXVsdAAAAQAAAAdkZWZhdWx0BwAA";
            recog[22] = "AAcAAAACAAAAAQAAAP///38AAA==";
            return recog;
        }
    }
} // namespace jallaTia.Web.HtmlFixer.Grammar
