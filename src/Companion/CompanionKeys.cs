namespace RiftMagic.Companion
{
    // ZDO keys for an anchored pet.
    internal static class CompanionKeys
    {
        /// <summary>
        /// Each key is a stable hash of its name, so changing a name leaves values already saved
        /// under the old key unread.
        /// </summary>
        internal static readonly int Bound = "RM_pet_bound".GetStableHashCode();
        internal static readonly int BondedTo = "RM_pet_bondedto".GetStableHashCode();
        internal static readonly int BondedToId = "RM_pet_bondedtoid".GetStableHashCode();
        internal static readonly int Xp = "RM_pet_xp".GetStableHashCode();
        internal static readonly int Stance = "RM_pet_stance".GetStableHashCode();
        internal static readonly int Home = "RM_pet_home".GetStableHashCode();
        internal static readonly int HasHome = "RM_pet_hashome".GetStableHashCode();
        internal static readonly int Resting = "RM_pet_resting".GetStableHashCode();
        internal static readonly int RestTick = "RM_pet_resttick".GetStableHashCode();
        internal static readonly int Rested = "RM_pet_rested".GetStableHashCode();
        internal static readonly int IdleSince = "RM_pet_idlesince".GetStableHashCode();
        // The only food a pet is fed: a bag of up to three at once, each one draining on its own clock.
        internal static readonly int Food = "RM_pet_food".GetStableHashCode();
        internal static readonly int Saddle = "RM_pet_saddle".GetStableHashCode();
        internal static readonly int SaddleQuality = "RM_pet_saddlequality".GetStableHashCode();
        internal static readonly int FollowSince = "RM_pet_followsince".GetStableHashCode();
    }
}
