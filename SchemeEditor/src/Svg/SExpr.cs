/*
 * Reads parenthesised text into an SNode tree: each list becomes a node whose first token is its
 * name, nested lists become children and other tokens become arguments. Parsing is a recursive
 * descent that moves one shared index through the string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SchemeEditor.Svg
{
    
    public sealed class SNode
    {
        public string Name = "";
        public readonly List<string> Args = new List<string>();
        public readonly List<SNode> Nodes = new List<SNode>();

        /// <summary>
        /// Returns an empty string rather than throwing when the argument is missing.
        /// </summary>
        public string Arg(int i) => i < Args.Count ? Args[i] : "";

        /// <summary>
        /// Returns the first child with the given name, or null.
        /// </summary>
        public SNode Child(string name)
        {
            foreach (var n in Nodes)
                if (n.Name == name) return n;
            return null;
        }

        public IEnumerable<SNode> Children(string name)
        {
            foreach (var n in Nodes)
                if (n.Name == name) yield return n;
        }
    }

    
    public static class SExpr
    {
        /// <summary>
        /// Only the first top-level list is read; any text after its closing parenthesis is
        /// ignored.
        /// </summary>
        public static SNode Parse(string text)
        {
            int i = 0;
            SkipSpace(text, ref i);
            if (i >= text.Length || text[i] != '(')
                throw new FormatException("Ожидалась открывающая скобка.");
            return ParseNode(text, ref i);
        }

        /// <summary>
        /// Entered with i on the opening parenthesis, and leaves i just past the matching close.
        /// Reaching the end of the text also ends the node, so an unclosed list does not throw.
        /// </summary>
        static SNode ParseNode(string s, ref int i)
        {
            i++; 
            var node = new SNode();
            SkipSpace(s, ref i);
            // If a parenthesis follows directly, the name is empty and that list becomes a child,
            // so "((a))" gives an unnamed node with one child named a.
            node.Name = ReadToken(s, ref i);
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ')') { i++; break; }
                if (s[i] == '(') node.Nodes.Add(ParseNode(s, ref i));
                else node.Args.Add(ReadToken(s, ref i));
            }
            return node;
        }

        static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        
        static string ReadToken(string s, ref int i)
        {
            // Quoted tokens may contain spaces and parentheses. Backslash-n and backslash-t become
            // newline and tab, and any other escaped character is kept as is, so \" yields a
            // quote.
            if (i < s.Length && s[i] == '"')
            {
                i++;
                var sb = new StringBuilder();
                while (i < s.Length && s[i] != '"')
                {
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        i++;
                        char c = s[i];
                        sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                    }
                    else sb.Append(s[i]);
                    i++;
                }
                // Steps over the closing quote.
                i++;
                return sb.ToString();
            }
            // Unquoted tokens end at whitespace or a parenthesis, which is left in place for the
            // caller.
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')') i++;
            return s.Substring(start, i - start);
        }
    }
}
