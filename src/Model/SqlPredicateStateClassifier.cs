/*
 * Works out what a WHERE, HAVING or ON predicate expects next at the end of the given SQL text,
 * such as an operator after a column, a value after an operator, or AND/OR after a complete
 * comparison. Classify tokenizes the text, and FindClauseAnchor picks the last such keyword that
 * is not inside a closed parenthesis. The token loop then walks forward from that keyword, keeping
 * a few flags and a stack of Frame values with one per open parenthesis. ClassifyParen decides how
 * each parenthesis affects the comparison flag when it closes, and the number of frames still open
 * at the end is returned as depth.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Model
{
    internal static class SqlPredicateStateClassifier
    {
        /// <summary>
        /// How a closing parenthesis sets the comparison flag: Group and Exists count as a finished
        /// comparison, while FunctionCall and InList restore the flag saved when they opened.
        /// </summary>
        private enum ParenKind { Group, FunctionCall, InList, Exists }

        /// <summary>
        /// Pushed at each opening parenthesis and popped at its match, carrying the outer state
        /// across the parenthesised part.
        /// </summary>
        private struct Frame
        {
            public ParenKind Kind;
            public bool ComparisonSeen;
            /// <summary>
            /// True when the parenthesis is, or is inside, the lower bound of a BETWEEN.
            /// </summary>
            public bool BetweenBound;
            /// <summary>
            /// Used when a closing parenthesis has no open frame; as a Group it marks the
            /// comparison as finished and clears the BETWEEN state.
            /// </summary>
            public static readonly Frame None = new Frame
            {
                Kind = ParenKind.Group,
                ComparisonSeen = false
            };
        }

        /// <summary>
        /// Keywords that stand as a value, so after one of them the loop expects an operator rather
        /// than another operand.
        /// </summary>
        private static readonly HashSet<string> OperandKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NULL", "END", "CURRENT_TIMESTAMP", "CURRENT_USER",
            "CURRENT_DATE", "CURRENT_TIME", "DEFAULT"
        };

        /// <summary>
        /// Keywords whose following parenthesis is read as a function call, alongside plain names.
        /// </summary>
        private static readonly HashSet<string> FunctionKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CAST", "CONVERT", "TRY_CONVERT", "COALESCE", "NULLIF",
            "IIF", "CHOOSE"
        };

        /// <summary>
        /// Operators that complete the left side of a comparison; other operators such as + only
        /// ask for another operand.
        /// </summary>
        private static readonly HashSet<string> ComparisonOperators = new HashSet<string>(StringComparer.Ordinal)
        {
            "=", "<>", "!=", ">", ">=", "<", "<=", "!<", "!>"
        };

        /// <summary>
        /// Same as the two-argument overload, with the open-parenthesis depth discarded.
        /// </summary>
        public static SqlPredicateState Classify(string sql)
        {
            int unused;
            return Classify(sql, out unused);
        }

        public static SqlPredicateState Classify(string sql, out int depth)
        {
            depth = 0;
            // Blank text and text without a WHERE, HAVING or ON anchor both give Unknown, with
            // depth 0.
            if (string.IsNullOrWhiteSpace(sql))
                return SqlPredicateState.Unknown;

            List<SqlToken> tokens = SqlTokenizer.Tokenize(sql);
            int anchor = FindClauseAnchor(tokens);
            if (anchor < 0)
                return SqlPredicateState.Unknown;

            // comparisonSeen marks that the current condition already has its operator, and
            // operandExpected marks that the next token should be a value. betweenPending holds
            // from BETWEEN until its lower bound is read, and betweenLowerSeen holds from then
            // until the AND that separates the two bounds.
            bool comparisonSeen = false;
            bool operandExpected = true;
            bool betweenPending = false;
            bool betweenLowerSeen = false;
            Stack<Frame> frames = new Stack<Frame>();
            SqlToken previous = null;

            for (int i = anchor + 1; i < tokens.Count; i++)
            {
                SqlToken token = tokens[i];
                if (token.IsComment)
                    continue;

                if (token.Text == "(")
                {
                    // Each frame saves the outer comparison flag, so closing a function call or IN
                    // list brings it back, and whether it belongs to a BETWEEN's lower bound.
                    frames.Push(new Frame
                    {
                        Kind = ClassifyParen(previous, betweenPending),
                        ComparisonSeen = comparisonSeen,
                        BetweenBound = betweenPending || betweenLowerSeen
                    });
                    operandExpected = true;
                }
                else if (token.Text == ")")
                {
                    Frame closed = frames.Count > 0 ? frames.Pop() : Frame.None;
                    operandExpected = false;
                    betweenPending = false;
                    betweenLowerSeen = closed.BetweenBound;
                    comparisonSeen = closed.Kind == ParenKind.Group ||
                        closed.Kind == ParenKind.Exists || closed.ComparisonSeen;
                }
                else if (token.Is("AND"))
                {
                    // The AND right after a BETWEEN lower bound joins the two bounds, so
                    // comparisonSeen stays true and 'WHERE a BETWEEN 1 AND 2' ends as
                    // LogicalExpected; any other AND starts a new condition.
                    if (betweenLowerSeen)
                    {
                        betweenLowerSeen = false;
                        operandExpected = true;
                    }
                    else
                    {
                        comparisonSeen = false;
                        operandExpected = true;
                    }
                }
                else if (token.Is("OR"))
                {
                    comparisonSeen = false;
                    operandExpected = true;
                }
                else if (token.Is("BETWEEN"))
                {
                    // BETWEEN counts as the comparison operator, so once both bounds are read the
                    // condition is complete.
                    comparisonSeen = true;
                    operandExpected = true;
                    betweenPending = true;
                }
                else if (token.Is("NOT") || token.Is("EXISTS"))
                {
                    // NOT and EXISTS leave comparisonSeen as it is and only ask for what follows.
                    operandExpected = true;
                }
                else if (token.Is("LIKE") || token.Is("IN") || token.Is("IS"))
                {
                    comparisonSeen = true;
                    operandExpected = true;
                }
                else if (token.Text == ",")
                {
                    operandExpected = true;
                }
                else if (token.Text == ".")
                {
                    // A dotted name leaves the current state unchanged.
                }
                else if (token.Kind == SqlTokenKind.Operator)
                {
                    if (ComparisonOperators.Contains(token.Text))
                    {
                        comparisonSeen = true;
                        operandExpected = true;
                    }
                    else if (token.Text == "*")
                    {
                        // A star is taken as a value, as in COUNT(*), not as multiplication.
                        operandExpected = false;
                    }
                    else
                    {
                        operandExpected = true;
                    }
                }
                else if (token.Kind == SqlTokenKind.Plain ||
                         token.Kind == SqlTokenKind.Number ||
                         token.Kind == SqlTokenKind.String ||
                         OperandKeywords.Contains(token.Text))
                {
                    // Names, numbers, strings and value keywords are operands, and the first one
                    // after BETWEEN is its lower bound; keywords not handled above leave the state
                    // unchanged.
                    operandExpected = false;
                    if (betweenPending)
                    {
                        betweenPending = false;
                        betweenLowerSeen = true;
                    }
                }

                // previous lets ClassifyParen see the token in front of the next parenthesis;
                // comments never become previous because they are skipped earlier.
                previous = token;
            }

            depth = frames.Count;
            // The checks run in this order, so 'WHERE a BETWEEN 1' gives BetweenLowerBound, 'WHERE
            // a =' OperandExpected, 'WHERE a' OperatorExpected and 'WHERE a = 1' LogicalExpected.
            if (betweenLowerSeen && !operandExpected)
                return SqlPredicateState.BetweenLowerBound;
            if (operandExpected)
                return SqlPredicateState.OperandExpected;
            if (!comparisonSeen)
                return SqlPredicateState.OperatorExpected;
            return SqlPredicateState.LogicalExpected;
        }

        /// <summary>
        /// Scans backward and returns the index of the last WHERE, HAVING or ON not inside a
        /// parenthesis pair that closes later, or -1. An opening parenthesis with no close after it
        /// is passed over, so a clause inside an unfinished subquery is found, while one inside a
        /// finished subquery is skipped.
        /// </summary>
        private static int FindClauseAnchor(List<SqlToken> tokens)
        {
            int parenDepth = 0;
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                SqlToken token = tokens[i];
                if (token.IsComment)
                    continue;
                if (token.Text == ")")
                {
                    parenDepth++;
                    continue;
                }
                if (token.Text == "(")
                {
                    if (parenDepth > 0)
                        parenDepth--;
                    continue;
                }
                if (parenDepth == 0 &&
                    (token.Is("WHERE") || token.Is("HAVING") || token.Is("ON")))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Decides from the token before the parenthesis: after IN it is a value list, and after
        /// EXISTS or as a BETWEEN bound it counts as a whole comparison. After a plain name or
        /// function keyword it is a call, and otherwise, including at the very start, it is a
        /// grouping.
        /// </summary>
        private static ParenKind ClassifyParen(SqlToken previous, bool betweenPending)
        {
            if (previous == null)
                return ParenKind.Group;
            if (previous.Is("IN"))
                return ParenKind.InList;
            if (previous.Is("EXISTS") || betweenPending)
                return ParenKind.Exists;
            if (previous.Kind == SqlTokenKind.Plain ||
                FunctionKeywords.Contains(previous.Text))
            {
                return ParenKind.FunctionCall;
            }
            return ParenKind.Group;
        }
    }
}
