/*
 * Holds one foreign key's parent and referenced object names, each with its own list of column
 * names.
 */
using System.Collections.Generic;

namespace MSSQLTool.Completion
{
    internal sealed class ForeignKeyMetadata
    {
        public string ParentObject { get; set; }
        public string ReferencedObject { get; set; }
        /// <summary>
        /// Both lists start empty and cannot be reassigned, so callers fill them in place.
        /// </summary>
        public List<string> ParentColumns { get; } = new List<string>();
        public List<string> ReferencedColumns { get; } = new List<string>();
    }
}
