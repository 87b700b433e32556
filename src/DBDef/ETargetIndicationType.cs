namespace DBDef {
   


    /// <summary>
    /// Enum class for possible selector type used by Cards to determine its target.
    /// Chosen is the default option where the player will need to search for the possible targets on battlefield.
    /// Random means that target will be selected based on side it is casted for. This one can have over-estimation
    /// for the quality it is casted on. Normally it will have that extra quality only if no valid targets has been found.
    /// </summary>
    public enum ETargetIndicationType {
        /// <summary>
        /// Chosen is the default, where the player picks a target.
        /// </summary>
        Chosen,
        /// <summary>
        /// A random target may be chosen at a higher quality, but normally only if no valid target
        /// was found.
        /// </summary>
        Random,
        /// <summary>
        /// Uses the target already picked by the parent path rather than choosing a new one.
        /// </summary>
        FromParentTarget,
    }
}
