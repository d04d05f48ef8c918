namespace Galvoto.Compute.Configuration
{
    /// <summary>
    /// Places one role of a duct's inside label, either at a spot or next to another role.
    ///
    /// In a profile's JSON:
    ///
    ///   {
    ///     "roles": [
    ///       { "role": "Size", "at": "top-left" },
    ///       { "role": "Elevation", "below": "Size" },
    ///       { "role": "InsulationOrLining", "rightOf": "Size" }
    ///     ]
    ///   }
    ///
    /// `at` takes a spot (`top-left`, `top-center`, `top-right`, `middle-left`, `center`,
    /// `middle-right`, `bottom-left`, `bottom-center`, `bottom-right`). `rightOf`, `leftOf`,
    /// `above`, and `below` take the role this one is placed next to. Supported roles: Number,
    /// Size, Elevation, System, InsulationOrLining, Length.
    /// </summary>
    public abstract record DuctInsideRule
    {
        public DuctInsideLayoutRole Role { get; }

        /// <summary>
        /// The private constructor means only the nested At and Beside can derive from this record.
        /// That keeps the switch in Entry and the checks in Validate complete.
        /// </summary>
        private DuctInsideRule(DuctInsideLayoutRole role) => Role = role;

        /// <summary>
        /// This places the role at a fixed spot and ends any chain of Beside rules.
        /// </summary>
        public sealed record At(DuctInsideLayoutRole Role, DuctInsideSpot Spot) : DuctInsideRule(Role);

        /// <summary>
        /// This places Role next to Other, which must have its own rule.
        /// </summary>
        public sealed record Beside(
            DuctInsideLayoutRole Role,
            DuctInsideRelation Relation,
            DuctInsideLayoutRole Other) : DuctInsideRule(Role);
    }
}
