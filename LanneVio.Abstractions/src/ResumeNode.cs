/*
 * Tree node of resume text with string attributes and child nodes; both collections start empty.
 */
using System.Collections.Generic;

namespace LanneVio.Abstractions
{
    public class ResumeNode
    {
        public string Text { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public List<ResumeNode> Children { get; set; } = new List<ResumeNode>();
    }
}
