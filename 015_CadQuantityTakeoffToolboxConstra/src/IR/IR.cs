/*
 * Plan data: a list of statements, and entity references carrying a handle, an alias and a
 * subentity role.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.ConstraintEngine.IR
{
    public class EntityRef
    {
        /// <summary>
        /// Both default to empty, so an unset reference fails Validate.
        /// </summary>
        public string Handle { get; set; } = "";
        public string Alias { get; set; } = "";
        public SubentityRole Role { get; set; }
    }

    public class ConstraintPlan
    {
        public List<RelationshipStatement> Statements { get; set; } = new();
    }
}
