/*
 * Tokenizes an expression string into a list of EvalToken objects and can write that list back out
 * as SQL Server text. ParseExpression reads the string once, character by character, with a small
 * state machine that tracks whether an operand or an operator comes next. In postfix mode it runs
 * a shunting-yard conversion through the private operator stack; in infix mode it keeps tokens in
 * source order with explicit open, close and comma markers. MakeExpression then works on the infix
 * list in ParseResult, rewriting date arithmetic into DATEADD calls and "^" into POWER calls
 * before joining the text of the tokens. The token list and the stack are instance state shared by
 * both methods: each parse clears the stack and replaces the list, so ParseExpression must run
 * before MakeExpression.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <summary>
    /// Holds the state of one parse: the output list, the operator stack and the last error
    /// message.
    /// </summary>
    internal class CacheEvaluator
    {
        /// <summary>
        /// Starts with an empty list, so MakeExpression called before any parse returns an empty
        /// string.
        /// </summary>
        public CacheEvaluator()
        {
            _parseResult = new List<EvalToken>();
            _stack = new Stack<object>();
        }

        /// <summary>
        /// Message of the last parse error, cleared when ParseExpression starts and set just before
        /// each exception this class throws; failures from decimal.Parse or DateTime.Parse leave it
        /// empty.
        /// </summary>
        public string ErrMsg => _errMsg;

        /// <summary>
        /// The live output list, not a copy: MakeExpression inserts and removes tokens in it, and
        /// each ParseExpression call replaces it with a new list.
        /// </summary>
        public List<EvalToken> ParseResult => _parseResult;

        /// <summary>
        /// Tokenizes sExpression into ParseResult and returns 0; every syntax error throws an
        /// Exception whose message is also in ErrMsg. With toPostFix the list comes out in postfix
        /// order with no bracket tokens; without it the list follows the source order and keeps
        /// open, close and comma markers, which MakeExpression needs. The string is trimmed through
        /// the ref parameter, so the caller sees the trimmed text. Numbers and dates are parsed
        /// under the current culture.
        /// </summary>
        public int ParseExpression(ref string sExpression, bool toPostFix = true, bool checkErrors = true)
        {
            var chPos = 0;
            // state records what was read last and so what may come next; see StateEnum.
            var state = StateEnum.StateNone;
            string token;
            int bracketCount;
            EvalToken st;

            // Reset all shared state so that tokens and stacked operators from an earlier parse
            // cannot leak into this one.
            _errMsg = "";
            RemoveStack();
            _parseResult = new List<EvalToken>();
            bracketCount = 0;
            sExpression = sExpression.Trim();
            while (chPos < sExpression.Length)
            {
                var ch = sExpression[chPos];
                // Spaces and control characters are skipped between tokens; the inner loops for
                // strings, dates and numbers read their own characters.
                if (ch <= ' ')
                {
                    ++chPos;
                    continue;
                }
                // Each case leaves chPos on the last character it used, so the ++ at the bottom of
                // the loop lands on the next unread one.
                switch (ch)
                {
                    case '(':
                        // A parenthesis right after a value, as in "a (b)", is rejected. The "("
                        // of a function call never gets here, because IsToken takes it with the
                        // name.
                        if (state == StateEnum.StateOperand)
                        {
                            _errMsg = "Operator expected"; throw (new Exception(_errMsg));
                        }
                        // After a unary sign the bracket starts its operand; switching to
                        // StateOperator lets a second sign follow inside, as in "-(-a)", which
                        // StateUnaryop would refuse.
                        if (state == StateEnum.StateUnaryop)
                        {
                            state = StateEnum.StateOperator;
                        }

                        // In postfix mode the open marker waits on the stack as the floor that the
                        // matching ")" unstacks down to; in infix mode it goes straight to the
                        // output.
                        st = new EvalToken(EvalObjEnum.evalpOpen);
                        if (toPostFix)
                        {
                            PushStack(st);
                        }
                        else
                        {
                            _parseResult.Add(st);
                        }

                        ++bracketCount;
                        break;
                    case ')':
                        // A ")" after an IN list ends the list and counts as a finished operand;
                        // any other ")" must follow an operand.
                        if (state == StateEnum.StateInlist)
                        {
                            state = StateEnum.StateOperand;
                        }
                        else if (state != StateEnum.StateOperand)
                        {
                            _errMsg = "Operand expected";
                            throw (new Exception(_errMsg));
                        }

                        // bracketCount counts opens not yet closed, so a ")" at zero has nothing
                        // to close.
                        if (bracketCount == 0)
                        {
                            _errMsg = "Closing parenthesis without matching open parenthesis"; throw (new Exception(_errMsg));
                        }
                        // Unstack operators down to the nearest open marker, which is dropped.
                        // Example: for "(a+b)*c", at ")" the output is a b and the stack holds the
                        // open marker and +, so + goes out, giving a b +.
                        if (toPostFix)
                        {
                            st = (EvalToken)TopStack();
                            PopStack();
                            while (st.ObjType != EvalObjEnum.evalpOpen)
                            {
                                _parseResult.Add(st);
                                st = (EvalToken)TopStack();
                                PopStack();
                            }
                        }
                        else
                        {
                            st = new EvalToken(EvalObjEnum.evalpClose);
                            _parseResult.Add(st);
                        }

                        --bracketCount;
                        break;
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '^':
                    case '&':
                        // One token serves all six arithmetic signs; its type may become unary
                        // minus below.
                        st = new EvalToken();
                        switch (ch)
                        {
                            case '+':
                                st.ObjType = EvalObjEnum.evalArPlus;
                                break;
                            case '-':
                                st.ObjType = EvalObjEnum.evalArMinus;
                                break;
                            case '*':
                                st.ObjType = EvalObjEnum.evalArMult;
                                break;
                            case '/':
                                st.ObjType = EvalObjEnum.evalArDiv;
                                break;
                            case '^':
                                st.ObjType = EvalObjEnum.evalArPow;
                                break;
                            case '&':
                                st.ObjType = EvalObjEnum.evalArConcat;
                                break;
                        }

                        // After an operand the sign is binary. Postfix mode pops every stacked
                        // operator whose precedence is at least this one's, so equal levels group
                        // from the left: "a-b-c" gives a b - c -, and "a+b*c" gives a b c * +.
                        if (state == StateEnum.StateOperand)
                        {
                            if (toPostFix)
                            {
                                while (!IsEmptyStack())
                                {
                                    if (GetPrecedence((EvalToken)TopStack()) < GetPrecedence(st))
                                    {
                                        break;
                                    }
                                    _parseResult.Add((EvalToken)TopStack());
                                    PopStack();
                                }
                                PushStack(st);
                            }
                            else
                            {
                                _parseResult.Add(st);
                            }
                            state = StateEnum.StateOperator;
                        }
                        else
                        {
                            // An operand was expected here, so the sign must be unary; a second
                            // sign straight after one, as in "--a", is refused.
                            if (state == StateEnum.StateUnaryop)
                            {
                                _errMsg = "Operand expected"; throw (new Exception(_errMsg));
                            }
                            // Unary minus becomes its own token and is pushed without popping,
                            // since it binds to what follows. At precedence 23 it sits below "^":
                            // "-a^b" gives a b ^ and then the unary minus.
                            if (ch == '-')
                            {
                                st.ObjType = EvalObjEnum.evalOpUnaryMinus;
                                if (toPostFix)
                                {
                                    PushStack(st);
                                }
                                else
                                {
                                    _parseResult.Add(st);
                                }
                                state = StateEnum.StateUnaryop;
                            }
                            else if (ch == '+')
                            {
                                // Unary plus changes nothing and adds no token.
                                state = StateEnum.StateUnaryop;
                            }
                            else
                            {
                                // *, /, ^ and & cannot start an operand.
                                _errMsg = "Operand expected";
                                throw (new Exception(_errMsg));
                            }
                        }
                        break;
                    case '>':
                    case '=':
                    case '<':
                        // Two-character operators are found by looking one character ahead, and
                        // chPos moves onto the second character.
                        st = new EvalToken();
                        switch (ch)
                        {
                            case '=':
                                st.ObjType = EvalObjEnum.evalRelEQ;
                                break;
                            case '<':
                                if (sExpression[chPos + 1] == '=')
                                {
                                    chPos = chPos + 1;
                                    st.ObjType = EvalObjEnum.evalRelLE;
                                }
                                else if (sExpression[chPos + 1] == '>')
                                {
                                    chPos = chPos + 1;
                                    st.ObjType = EvalObjEnum.evalRelNE;
                                }
                                else
                                {
                                    // "<?>" is taken whole as a symbol operand and added at once;
                                    // chPos moves past all three characters and continue skips the
                                    // loop's own ++.
                                    if (sExpression.Substring(chPos, 3).Equals("<?>", StringComparison.Ordinal))
                                    {
                                        st.ObjType = EvalObjEnum.evalOpSymbol;
                                        st.ObjVal = "<?>";
                                        _parseResult.Add(st);
                                        state = StateEnum.StateOperand;
                                        chPos = chPos + 3;
                                        continue;
                                    }
                                    st.ObjType = EvalObjEnum.evalRelLT;
                                }
                                break;
                            case '>':
                                if (sExpression[chPos + 1] == '=')
                                {
                                    chPos = chPos + 1;
                                    st.ObjType = EvalObjEnum.evalRelGE;
                                }
                                else
                                {
                                    st.ObjType = EvalObjEnum.evalRelGT;
                                }
                                break;
                        }

                        // A comparison needs a left operand and pops like the arithmetic signs; at
                        // level 10 it first sends out any pending arithmetic, so "a+1=b" gives a 1
                        // + b =.
                        if (state == StateEnum.StateOperand)
                        {
                            if (toPostFix)
                            {
                                while (!IsEmptyStack())
                                {
                                    if (GetPrecedence((EvalToken)TopStack()) < GetPrecedence(st))
                                    {
                                        break;
                                    }
                                    _parseResult.Add((EvalToken)TopStack());
                                    PopStack();
                                }
                                PushStack(st);
                            }
                            else
                            {
                                _parseResult.Add(st);
                            }
                            state = StateEnum.StateOperator;
                        }
                        else
                        {
                            _errMsg = "Operand expected";
                            throw (new Exception(_errMsg));
                        }
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case '.':
                        // A number straight after an operand, as in "a 5", is an error.
                        if (state == StateEnum.StateOperand)
                        {
                            _errMsg = "Operator expected"; throw (new Exception(_errMsg));
                        }

                        token = "";
                        var hasDecimalPoint = false;
                        // Digits, "." and "," are taken, except that in an IN list a comma
                        // separates items. Either separator is stored as the current culture's
                        // decimal separator, so decimal.Parse, which uses the current culture,
                        // reads it.
                        while ((ch >= '0' && ch <= '9') || ch == '.' || (ch == ',' && state != StateEnum.StateInlist))
                        {
                            if (ch == '.' || ch == ',')
                            {
                                // Example: "1.2.3" stops at the second point with an error.
                                if (hasDecimalPoint)
                                {
                                    _errMsg = "Operand contains multiple decimal points";
                                    throw (new Exception(_errMsg));
                                }
                                hasDecimalPoint = true;
                                ch = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0];
                            }
                            token = token + ch;
                            ++chPos;
                            if (chPos >= sExpression.Length)
                            {
                                break;
                            }
                            ch = sExpression[chPos];
                        }
                        // The scan ends one past the number, so step back onto its last character
                        // for the main ++.
                        --chPos;
                        // A comma that ended the scan, as in "1, 2" where the space stops the
                        // loop, separates arguments and is no decimal point: it is cut from the
                        // token and chPos steps back so the comma is read again as its own token.
                        // So "1, 2" gives 1, a comma and 2, while "1,2" outside an IN list gives
                        // 1.2.
                        if (sExpression[chPos] == ',')
                        {
                            token = token.Substring(0, token.Length - 1);
                            --chPos;
                        }

                        // A token that is only a point has no digits and is refused before
                        // parsing.
                        if (token.Equals(".", StringComparison.Ordinal))
                        {
                            _errMsg = "Invalid operand";
                            throw (new Exception(_errMsg));
                        }

                        st = new EvalToken(EvalObjEnum.evalConstNumber) { DecVal = decimal.Parse(token) };
                        _parseResult.Add(st);
                        // In an IN list the state stays StateInlist, so the next item, comma or
                        // ")" is accepted.
                        if (state != StateEnum.StateInlist)
                        {
                            state = StateEnum.StateOperand;
                        }
                        break;
                    case '\'':
                    case '\"':
                        if (state == StateEnum.StateOperand)
                        {
                            _errMsg = "Operator expected"; throw (new Exception(_errMsg));
                        }

                        // Strings may be quoted with either quote character; the other one is
                        // plain text inside, and a doubled quote stands for one. Example: 'it''s'
                        // becomes it's.
                        var quoteChar = ch;
                        token = "";
                        ++chPos;
                        if (chPos < sExpression.Length)
                        {
                            ch = sExpression[chPos];
                            // Loop until a closing quote that is not doubled; reaching the end
                            // first is an invalid string.
                            while (ch != '\"' && ch != '\'' || ch != quoteChar || (chPos + 1 < sExpression.Length && sExpression[chPos + 1] == quoteChar))
                            {
                                // The while condition has already ensured that chPos + 1 is inside
                                // the string here. For a doubled quote both characters are passed
                                // and one is added to the token.
                                if ((ch == '\"' || ch == '\'') && ch == quoteChar && sExpression[chPos + 1] == quoteChar)
                                {
                                    ++chPos;
                                }

                                ++chPos;
                                token += ch;
                                if (chPos >= sExpression.Length)
                                {
                                    _errMsg = "Invalid string constant"; throw (new Exception(_errMsg));
                                }

                                ch = sExpression[chPos];
                            }
                        }
                        else
                        {
                            _errMsg = "Invalid string constant"; throw (new Exception(_errMsg));
                        }

                        // When the string directly follows a LIKE token, the * and ? wildcards
                        // become % and _, except before "]", so "[*]" keeps a literal star.
                        // Example: 'ab*c?' becomes 'ab%c_'. Only infix mode puts LIKE in the
                        // output right before its pattern; postfix mode keeps it on the stack.
                        if (_parseResult.Count > 0 && _parseResult.Last().ObjType == EvalObjEnum.evalOpLike)
                        {
                            token = Regex.Replace(token, @"\*(?!\])", "%");
                            token = Regex.Replace(token, @"\?(?!\])", "_");
                        }
                        st = new EvalToken(EvalObjEnum.evalConstStr, token);
                        _parseResult.Add(st);
                        state = StateEnum.StateOperand;
                        break;
                    case '#':
                        if (state == StateEnum.StateOperand)
                        {
                            _errMsg = "Operator expected"; throw (new Exception(_errMsg));
                        }

                        // A date constant is the text between two "#" characters.
                        ++chPos;
                        token = "";
                        if (chPos < sExpression.Length)
                        {
                            ch = sExpression[chPos];
                            while (ch != '#')
                            {
                                ++chPos; token += ch;
                                // Running off the end before a closing "#" is an invalid date
                                // constant.
                                if (chPos >= sExpression.Length)
                                {
                                    _errMsg = "Invalid date constant"; throw (new Exception(_errMsg));
                                }
                                ch = sExpression[chPos];
                            }
                        }
                        else
                        {
                            _errMsg = "Invalid date constant"; throw (new Exception(_errMsg));
                        }

                        st = new EvalToken(EvalObjEnum.evalConstDate);
                        // Text containing "/" is kept as written in ObjVal; any other text goes
                        // through DateTime.Parse under the current culture into DateVal, which
                        // throws if it is not a date.
                        if (token.IndexOf("/", StringComparison.Ordinal) >= 0)
                        {
                            st.ObjVal = token;
                        }
                        else
                        {
                            st.DateVal = DateTime.Parse(token);
                        }

                        _parseResult.Add(st);
                        state = StateEnum.StateOperand;
                        break;
                    default:
                        // An n or N right before a quote is skipped, so N'abc' is read as the
                        // string 'abc'.
                        if ((ch == 'n' || ch == 'N') && sExpression.Length > (chPos + 1))
                        {
                            if (sExpression[chPos + 1] == '\'' || sExpression[chPos + 1] == '\"')
                            {
                                ++chPos;
                                continue;
                            }
                        }
                        // IsToken moves chPos only on a match; on End it is left as it was.
                        var keyword = IsToken(sExpression, ref chPos);
                        if (keyword != EvalObjEnum.End)
                        {
                            st = new EvalToken(keyword);
                            // After an operand a keyword acts as a binary operator such as AND,
                            // OR, LIKE or IS and pops by precedence; IN switches to StateInlist
                            // for the list that follows.
                            if (state == StateEnum.StateOperand)
                            {
                                if (toPostFix)
                                {
                                    while (!IsEmptyStack())
                                    {
                                        if (GetPrecedence((EvalToken)TopStack()) < GetPrecedence(st))
                                        {
                                            break;
                                        }
                                        _parseResult.Add((EvalToken)TopStack());
                                        PopStack();
                                    }
                                    PushStack(st);
                                }
                                else
                                {
                                    _parseResult.Add(st);
                                }
                                if (keyword == EvalObjEnum.evalOpIn)
                                {
                                    state = StateEnum.StateInlist;
                                }
                                else
                                {
                                    state = StateEnum.StateOperator;
                                }
                            }
                            else
                            {
                                // Where an operand is expected, the keyword must be a value, a
                                // prefix operator or a function name; anything else IsToken
                                // returns, binary keywords and names such as LEFT( or MID(
                                // included, reaches the default and fails.
                                switch (st.ObjType)
                                {
                                    // NULL, TRUE and FALSE are complete operands.
                                    case EvalObjEnum.evalOpIsNull:
                                    case EvalObjEnum.evalOpTrue:
                                    case EvalObjEnum.evalOpFalse:
                                        _parseResult.Add(st);
                                        state = StateEnum.StateOperand;
                                        break;
                                    case EvalObjEnum.evalOpIn:
                                        _parseResult.Add(st);
                                        state = StateEnum.StateInlist;
                                        break;
                                    // These three functions are added to the output directly and
                                    // get no open-bracket marker. Their "(" is taken with the name
                                    // and, in infix mode, counted, so that their ")" closes it.
                                    case EvalObjEnum.evalFuncDateAdd:
                                    case EvalObjEnum.evalFuncCoalesce:
                                    case EvalObjEnum.evalFuncRound:
                                        _parseResult.Add(st);
                                        state = StateEnum.StateOperator;
                                        if (!toPostFix)
                                            ++bracketCount;
                                        break;
                                    case EvalObjEnum.evalOpNot:
                                    case EvalObjEnum.evalFuncExcl:
                                        // NOT and EXCL work like unary minus: pushed in postfix
                                        // mode and followed by their operand.
                                        if (toPostFix)
                                        {
                                            PushStack(st);
                                        }
                                        else
                                        {
                                            _parseResult.Add(st);
                                        }
                                        state = StateEnum.StateUnaryop;
                                        break;
                                    case EvalObjEnum.evalFuncSum:
                                    case EvalObjEnum.evalFuncAvg:
                                    case EvalObjEnum.evalFuncCount:
                                    case EvalObjEnum.evalFuncMin:
                                    case EvalObjEnum.evalFuncMax:
                                    case EvalObjEnum.evalFuncIsNull:
                                    case EvalObjEnum.evalFuncMonth:
                                    case EvalObjEnum.evalFuncYear:
                                    case EvalObjEnum.evalFuncCStr:
                                    case EvalObjEnum.evalFuncCLng:
                                    case EvalObjEnum.evalFuncCDate:
                                    case EvalObjEnum.evalFuncAsc:
                                    case EvalObjEnum.evalFuncIsNumeric:
                                    case EvalObjEnum.evalFuncLtrim:
                                    case EvalObjEnum.evalFuncRtrim:
                                    case EvalObjEnum.evalFuncCCur:
                                    case EvalObjEnum.evalFuncCDbl:
                                    case EvalObjEnum.evalFuncCDec:
                                    case EvalObjEnum.evalFuncAbs:
                                        // IsToken has already taken the "(", so postfix mode
                                        // pushes the function and then an open marker for its ")"
                                        // to stop at. The function stays on the stack after that
                                        // and is popped by precedence like an operator: "MONTH(d)
                                        // = 3" gives d MONTH 3 =.
                                        if (toPostFix)
                                        {
                                            PushStack(st);
                                        }
                                        else
                                        {
                                            _parseResult.Add(st);
                                        }
                                        state = StateEnum.StateOperator;
                                        if (toPostFix)
                                        {
                                            st = new EvalToken(EvalObjEnum.evalpOpen);
                                            PushStack(st);
                                        }
                                        // Counted in both modes; in infix mode the function token
                                        // itself stands for the "(" that the matching ")" closes.
                                        ++bracketCount;
                                        break;
                                    default:
                                        _errMsg = "Operand expected";
                                        throw (new Exception(_errMsg));
                                }
                            }
                            break;
                        }

                        // A comma between arguments or IN items becomes a token only in infix
                        // mode; in postfix mode it falls into the branch below and ends in an
                        // error.
                        if (ch == ',' && !toPostFix)
                        {
                            st = new EvalToken(EvalObjEnum.evalFuncComma);
                            _parseResult.Add(st);
                            // The next argument or list item is expected; an IN list keeps its
                            // state.
                            if (state != StateEnum.StateInlist)
                                state = StateEnum.StateOperator;
                        }
                        else
                        {
                            // What is left is a name, which may not directly follow another
                            // operand.
                            if (state == StateEnum.StateOperand)
                            {
                                _errMsg = "Operator expected"; throw (new Exception(_errMsg));
                            }

                            // Infix mode accepts any character that is not a delimiter or
                            // operator; postfix mode takes only letters, @, _ or [ to start, and
                            // also digits, ] and "." after. ? counts in both modes, so a ?
                            // placeholder reads as a name.
                            if (IsSymbolCharFirst(ch, toPostFix == false) || ch == '?')
                            {
                                token = ch.ToString();
                                ++chPos;
                                if (chPos < sExpression.Length)
                                {
                                    ch = sExpression[chPos];
                                    while (IsSymbolChar(ch, toPostFix == false) || ch == '?')
                                    {
                                        token = token + ch;
                                        ++chPos;
                                        if (chPos >= sExpression.Length)
                                        {
                                            break;
                                        }
                                        ch = sExpression[chPos];
                                    }
                                }
                            }
                            else
                            {
                                _errMsg = "Unexpected character encountered";
                                throw (new Exception(_errMsg));
                            }

                            // A name becomes a symbol token holding its text as written.
                            st = new EvalToken(EvalObjEnum.evalOpSymbol, token);
                            switch (token.ToUpperInvariant())
                            {
                                case "NOW":
                                case "DATE":
                                    // NOW() and DATE() written as symbols become date constants
                                    // holding today's date with no time part.
                                    if (chPos + 2 <= sExpression.Length && sExpression.Substring(chPos, 2) == "()")
                                    {
                                        st.ObjType = EvalObjEnum.evalConstDate;
                                        st.DateVal = DateTime.Today;
                                        chPos = chPos + 2;
                                    }
                                    break;
                            }
                            _parseResult.Add(st);
                            state = StateEnum.StateOperand;
                            // chPos is one past the name, or past "()", so step back for the main
                            // ++.
                            --chPos;
                        }
                        break;
                }

                ++chPos;
            }

            // An expression may not end after an operator or sign, nor with brackets still open.
            // An empty expression leaves StateNone and passes with an empty list.
            if (state == StateEnum.StateOperator || state == StateEnum.StateUnaryop)
            {
                _errMsg = "Operand expected"; throw (new Exception(_errMsg));
            }
            if (bracketCount > 0)
            {
                _errMsg = "Closing parenthesis expected"; throw (new Exception(_errMsg));
            }
            if (toPostFix)
            {
                // Operators still stacked go out last, top first.
                while (!IsEmptyStack())
                {
                    _parseResult.Add((EvalToken)TopStack());
                    PopStack();
                }
            }
            // Always 0; errors leave by exception.
            return 0;
        }

        /// <summary>
        /// Builds SQL text from the token list and changes that list in place, so ParseResult shows
        /// the rewritten tokens afterwards. The rewrites rely on infix order with close and comma
        /// markers, as ParseExpression gives with toPostFix false.
        /// </summary>
        public string MakeExpression()
        {
            var result = "";
            // Each date constant followed by + or - and a number becomes DATEADD(day, ±n, date):
            // three tokens are replaced by seven, and the loop bound is checked again on every
            // pass because the list grows. Example: date - 3 becomes the DATEADD token, day,
            // comma, -3, comma, date and close.
            if (_parseResult.Any(t => t.ObjType == EvalObjEnum.evalConstDate))
            {
                for (var i = 0; i <= _parseResult.Count - 3; i++)
                {
                    if (_parseResult[i].ObjType == EvalObjEnum.evalConstDate && (_parseResult[i + 1].ObjType == EvalObjEnum.evalArPlus
                                                                                 || _parseResult[i + 1].ObjType == EvalObjEnum.evalArMinus)
                                                                             && _parseResult[i + 2].ObjType == EvalObjEnum.evalConstNumber)
                    {
                        // After these three inserts the list reads DATEADD, day, comma, date,
                        // sign, number.
                        _parseResult.Insert(i, new EvalToken(EvalObjEnum.evalFuncDateAdd));
                        _parseResult.Insert(i + 1, new EvalToken(EvalObjEnum.evalOpSymbol, "day"));
                        _parseResult.Insert(i + 2, new EvalToken(EvalObjEnum.evalFuncComma));
                        // The value is computed before this Insert shifts the list, while the sign
                        // is at i + 4 and the number at i + 5; a minus flips the number's sign.
                        _parseResult.Insert(i + 3, new EvalToken(EvalObjEnum.evalConstNumber)
                        {
                            DecVal = _parseResult[i + 4].ObjType == EvalObjEnum.evalArMinus
                                ? -_parseResult[i + 5].DecVal
                                : _parseResult[i + 5].DecVal
                        });
                        // The comma goes before the date and the close after it at i + 6; the old
                        // sign and number, now at i + 7 and i + 8, are removed.
                        _parseResult.Insert(i + 4, new EvalToken(EvalObjEnum.evalFuncComma));
                        _parseResult.Insert(i + 6, new EvalToken(EvalObjEnum.evalpClose));
                        _parseResult.RemoveRange(i + 7, 2);
                    }
                }
            }
            // SQL Server reads "^" as exclusive or, so a ^ b is written as POWER(a,b). Each operand
            // is the value, bracket or function call next to the "^", with a leading minus on the
            // right. Left to right, "a ^ b ^ c" becomes POWER(POWER(a,b),c).
            for (var i = 1; i < _parseResult.Count - 1; i++)
            {
                if (_parseResult[i].ObjType != EvalObjEnum.evalArPow)
                    continue;
                // start walks left from the left operand: a ")" raises depth and the walk goes on
                // until the matching opener brings it back to 0. end walks right the same way
                // after skipping unary minus signs. Example: in "(a+b)^c" start stops on the open
                // marker and end on c, giving POWER( ( a + b ) , c ).
                int start = i - 1, end = i + 1, depth = 0;
                while ((depth -= Nesting(_parseResult[start])) > 0)
                    --start;
                while (_parseResult[end].ObjType == EvalObjEnum.evalOpUnaryMinus)
                    ++end;
                while ((depth += Nesting(_parseResult[end])) > 0)
                    ++end;
                _parseResult[i] = new EvalToken(EvalObjEnum.evalFuncComma);
                // The close is inserted first because the insert at start shifts every later
                // index, end included. After both inserts the comma is at i + 1, so the next pass
                // carries on past it.
                _parseResult.Insert(end + 1, new EvalToken(EvalObjEnum.evalpClose));
                _parseResult.Insert(start, new EvalToken(EvalObjEnum.evalOpSymbol, "POWER("));
            }
            // Tokens are joined with no separator, except a space where the text so far ends in a
            // letter and the next token's text starts with one, so two words never run together; a
            // token with null text adds nothing.
            foreach (var t in _parseResult)
            {
                result += ((!string.IsNullOrEmpty(result) && char.IsLetter(result, result.Length - 1) && !string.IsNullOrEmpty(t.ObjStr) &&
                           char.IsLetter(t.ObjStr, 0))
                    ? " "
                    : "") + (t.ObjStr ?? "");
            }
            return result;
        }

        /// <summary>
        /// 1 for a token that opens a bracket (a function's ends in "("), -1 for ")", else 0.
        /// </summary>
        private static int Nesting(EvalToken token)
        {
            return token.ObjType == EvalObjEnum.evalpClose ? -1 : (token.ObjStr ?? "").EndsWith("(") ? 1 : 0;
        }

        /// <summary>
        /// Matches a keyword or function name at pos and moves pos to its last significant
        /// character, so the caller's ++ steps past it. Function names are matched with their "(",
        /// and pos is left on the "(", so the function token stands for it. Keywords such as "AND "
        /// need a trailing space, and the space is left behind. The text is padded with NUL
        /// characters, so a pattern longer than what is left never matches.
        /// </summary>
        private static EvalObjEnum IsToken(string expr, ref int pos)
        {
            // Padding to pos + 10 covers the longest pattern, ISNUMERIC( at ten characters, so
            // every Substring call below stays inside the string.
            expr = expr.PadRight(pos + 10, '\0');
            switch (expr[pos])
            {
                case 'A':
                case 'a':
                    // Patterns for each first letter are tried in order, ignoring case, and the
                    // first match wins.
                    if (expr.Substring(pos, 4).Equals("AND ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 2;
                        return EvalObjEnum.evalOpAnd;
                    }

                    if (expr.Substring(pos, 4).Equals("ABS(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncAbs;
                    }

                    if (expr.Substring(pos, 4).Equals("AVG(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncAvg;
                    }

                    if (expr.Substring(pos, 4).Equals("ASC(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncAsc;
                    }

                    break;
                case 'B':
                case 'b':
                    if (expr.Substring(pos, 8).Equals("BETWEEN ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 7;
                        return EvalObjEnum.evalOpBetween;
                    }

                    break;
                case 'C':
                case 'c':
                    if (expr.Substring(pos, 6).Equals("COUNT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncCount;
                    }

                    if (expr.Substring(pos, 5).Equals("CSTR(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncCStr;
                    }

                    if (expr.Substring(pos, 5).Equals("CLNG(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncCLng;
                    }

                    if (expr.Substring(pos, 6).Equals("CDATE(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncCDate;
                    }

                    if (expr.Substring(pos, 5).Equals("CCUR(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncCCur;
                    }
                    if (expr.Substring(pos, 5).Equals("CDBL(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncCDbl;
                    }
                    if (expr.Substring(pos, 5).Equals("CDEC(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncCDec;
                    }
                    if (expr.Substring(pos, 8).Equals("CONVERT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 7;
                        return EvalObjEnum.evalFuncConvert;
                    }
                    if (expr.Substring(pos, 9).Equals("COALESCE(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 8;
                        return EvalObjEnum.evalFuncCoalesce;
                    }

                    break;
                case 'D':
                case 'd':
                    if (expr.Substring(pos, 9).Equals("DATEPART(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 8;
                        return EvalObjEnum.evalFuncDatePart;
                    }

                    if (expr.Substring(pos, 8).Equals("DATEADD(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 7;
                        return EvalObjEnum.evalFuncDateAdd;
                    }

                    if (expr.Substring(pos, 4).Equals("DAY(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncDay;
                    }

                    break;
                case 'E':
                case 'e':
                    // EXCL is taken with a space or with its "("; with the space pos stops on its
                    // last letter, with "(" on the bracket.
                    if (expr.Substring(pos, 5).Equals("EXCL ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncExcl;
                    }

                    if (expr.Substring(pos, 5).Equals("EXCL(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncExcl;
                    }

                    break;
                case 'F':
                case 'f':
                    // FALSE, TRUE and NULL need no delimiter after them, and pos stops on their
                    // last letter.
                    if (expr.Substring(pos, 5).Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalOpFalse;
                    }

                    if (expr.Substring(pos, 7).Equals("FORMAT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 6;
                        return EvalObjEnum.evalFuncFormat;
                    }

                    break;
                case 'I':
                case 'i':
                    // IN is taken with a space or a "("; with "(" pos stops on the bracket, as for
                    // a function name.
                    if (expr.Substring(pos, 3).Equals("IN ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 2;
                        return EvalObjEnum.evalOpIn;
                    }

                    if (expr.Substring(pos, 3).Equals("IN(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 1;
                        return EvalObjEnum.evalOpIn;
                    }

                    if (expr.Substring(pos, 3).Equals("IS ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 2;
                        return EvalObjEnum.evalOpIs;
                    }

                    if (expr.Substring(pos, 7).Equals("ISNULL(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 6;
                        return EvalObjEnum.evalFuncIsNull;
                    }
                    if (expr.Substring(pos, 4).Equals("INT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncInt;
                    }
                    if (expr.Substring(pos, 10).Equals("ISNUMERIC(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 9;
                        return EvalObjEnum.evalFuncIsNumeric;
                    }

                    break;
                case 'L':
                case 'l':
                    if (expr.Substring(pos, 5).Equals("LIKE ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalOpLike;
                    }
                    if (expr.Substring(pos, 6).Equals("LTRIM(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncLtrim;
                    }
                    if (expr.Substring(pos, 5).Equals("LEFT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncLeft;
                    }

                    break;
                case 'M':
                case 'm':
                    if (expr.Substring(pos, 4).Equals("MAX(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncMax;
                    }

                    if (expr.Substring(pos, 4).Equals("MIN(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncMin;
                    }
                    if (expr.Substring(pos, 6).Equals("MONTH(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncMonth;
                    }
                    if (expr.Substring(pos, 4).Equals("MID(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncMid;
                    }

                    break;
                case 'N':
                case 'n':
                    if (expr.Substring(pos, 4).Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalOpIsNull;
                    }
                    if (expr.Substring(pos, 4).Equals("NOT ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 2;
                        return EvalObjEnum.evalOpNot;
                    }

                    break;
                case 'O':
                case 'o':
                    if (expr.Substring(pos, 3).Equals("OR ", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 2;
                        return EvalObjEnum.evalOpOr;
                    }

                    break;
                case 'R':
                case 'r':
                    if (expr.Substring(pos, 6).Equals("RTRIM(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncRtrim;
                    }
                    if (expr.Substring(pos, 6).Equals("RIGHT(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncRight;
                    }
                    if (expr.Substring(pos, 6).Equals("ROUND(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 5;
                        return EvalObjEnum.evalFuncRound;
                    }
                    break;
                case 'S':
                case 's':
                    if (expr.Substring(pos, 4).Equals("SUM(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalFuncSum;
                    }

                    break;
                case 'T':
                case 't':
                    if (expr.Substring(pos, 4).Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 3;
                        return EvalObjEnum.evalOpTrue;
                    }

                    break;
                case 'Y':
                case 'y':
                    if (expr.Substring(pos, 5).Equals("YEAR(", StringComparison.OrdinalIgnoreCase))
                    {
                        pos = pos + 4;
                        return EvalObjEnum.evalFuncYear;
                    }

                    break;
            }

            return EvalObjEnum.End;
        }

        /// <summary>
        /// Higher numbers bind tighter: OR 5, AND 6, NOT and EXCL 7, IS 8, comparisons and LIKE 10,
        /// &amp; 20, + and - 21, * and / 22, unary minus 23, ^ 24, the listed functions 30.
        /// Everything else, open markers included, gets 0, so any operator above 0 stops popping at
        /// an open marker. Example: "a OR b AND c" gives a b c AND OR.
        /// </summary>
        private int GetPrecedence(EvalToken t)
        {
            switch (t.ObjType)
            {
                case EvalObjEnum.evalOpOr:
                    return 5;
                case EvalObjEnum.evalOpAnd:
                    return 6;
                case EvalObjEnum.evalOpNot:
                case EvalObjEnum.evalFuncExcl:
                    return 7;
                case EvalObjEnum.evalOpIs:
                    return 8;
                case EvalObjEnum.evalRelLE:
                case EvalObjEnum.evalRelLT:
                case EvalObjEnum.evalRelEQ:
                case EvalObjEnum.evalRelGE:
                case EvalObjEnum.evalRelGT:
                case EvalObjEnum.evalRelNE:
                case EvalObjEnum.evalOpLike:
                    return 10;
                case EvalObjEnum.evalArConcat:
                    return 20;
                case EvalObjEnum.evalArPlus:
                case EvalObjEnum.evalArMinus:
                    return 21;
                case EvalObjEnum.evalArMult:
                case EvalObjEnum.evalArDiv:
                    return 22;
                case EvalObjEnum.evalOpUnaryMinus:
                    return 23;
                case EvalObjEnum.evalArPow:
                    return 24;
                case EvalObjEnum.evalFuncMonth:
                case EvalObjEnum.evalFuncYear:
                case EvalObjEnum.evalFuncCStr:
                case EvalObjEnum.evalFuncCLng:
                case EvalObjEnum.evalFuncCDate:
                case EvalObjEnum.evalFuncAsc:
                case EvalObjEnum.evalFuncIsNumeric:
                case EvalObjEnum.evalFuncLtrim:
                case EvalObjEnum.evalFuncRtrim:
                case EvalObjEnum.evalFuncIsNull:
                case EvalObjEnum.evalFuncCCur:
                case EvalObjEnum.evalFuncCDbl:
                case EvalObjEnum.evalFuncCDec:
                    return 30;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Decides whether c may start a name. In delimOnly mode, used for infix parsing, every
        /// character except white space, ";", comparison signs, brackets, comma and the six
        /// arithmetic signs qualifies; otherwise only a-z, @, A-Z, _ and [ do.
        /// </summary>
        private bool IsSymbolCharFirst(char c, bool delimOnly = false)
        {
            if (delimOnly)
            {
                switch (c)
                {
                    case ' ':
                    case '\r':
                    case '\n':
                    case '\t':
                    case ';':
                    case '=':
                    case '<':
                    case '>':
                    case '(':
                    case ')':
                    case ',':
                        {
                            return false;
                        }
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '^':
                    case '&':
                        {
                            return false;
                        }
                }

                return true;
            }

            return (c >= 'a' && c <= 'z') || (c >= '@' && c <= 'Z') || c == '_' || c == '[';
        }

        /// <summary>
        /// Same test for the later characters of a name; the strict form also takes digits, "]" and
        /// ".", so names such as a1 or [t].col stay whole.
        /// </summary>
        private bool IsSymbolChar(char c, bool delimOnly = false)
        {
            if (delimOnly)
            {
                switch (c)
                {
                    case ' ':
                    case '\r':
                    case '\n':
                    case '\t':
                    case ';':
                    case '=':
                    case '<':
                    case '>':
                    case '(':
                    case ')':
                    case ',':
                        {
                            return false;
                        }
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '^':
                    case '&':
                        {
                            return false;
                        }
                }

                return true;
            }

            return (c >= 'a' && c <= 'z') || (c >= '@' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '[' || c == ']' || c == '.';
        }


        /// <summary>
        /// Operator stack for postfix conversion, holding EvalTokens as objects, open markers
        /// included; callers cast them back.
        /// </summary>
        private readonly Stack<object> _stack;
        /// <summary>
        /// Output of the latest parse, rewritten in place by MakeExpression.
        /// </summary>
        private List<EvalToken> _parseResult;
        private string _errMsg = "";

        /// <summary>
        /// What the parser read last, which decides what it accepts next.
        /// </summary>
        private enum StateEnum
        {
            /// <summary>
            /// Nothing read yet.
            /// </summary>
            StateNone,
            /// <summary>
            /// A value or ")" was read; an operator or ")" must follow.
            /// </summary>
            StateOperand,
            /// <summary>
            /// A binary operator, a function name or "(" was read; an operand must follow.
            /// </summary>
            StateOperator,
            /// <summary>
            /// A unary sign, NOT or EXCL was read; an operand must follow and another sign is
            /// refused.
            /// </summary>
            StateUnaryop,
            /// <summary>
            /// Inside an IN list: numbers keep this state, and ")" ends it.
            /// </summary>
            StateInlist
        }

        private void RemoveStack()
        {
            _stack.Clear();
        }

        private bool IsEmptyStack()
        {
            return _stack.Count == 0;
        }

        /// <summary>
        /// Returns null on an empty stack instead of throwing.
        /// </summary>
        private object TopStack()
        {
            if (_stack.Count <= 0)
            {
                return null;
            }

            return _stack.Peek();
        }

        /// <summary>
        /// Does nothing on an empty stack.
        /// </summary>
        private void PopStack()
        {
            if (_stack.Count > 0)
            {
                _stack.Pop();
            }
        }

        private void PushStack(object element)
        {
            _stack.Push(element);
        }
    }
}
