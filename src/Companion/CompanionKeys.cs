using IHS = StringExtensionMethods;

namespace RiftMagic.Companion
{
    // ZDO keys for an anchored pet.
    internal static class CompanionKeys
    {
        internal static readonly int Bound = IHS.GetStableHashCode("RM_pet_bound");
        internal static readonly int BondedTo = IHS.GetStableHashCode("RM_pet_bondedto");
        internal static readonly int BondedToId = IHS.GetStableHashCode("RM_pet_bondedtoid");
        internal static readonly int Xp = IHS.GetStableHashCode("RM_pet_xp");
        internal static readonly int Stance = IHS.GetStableHashCode("RM_pet_stance");
        internal static readonly int Home = IHS.GetStableHashCode("RM_pet_home");
        internal static readonly int HasHome = IHS.GetStableHashCode("RM_pet_hashome");
        internal static readonly int Resting = IHS.GetStableHashCode("RM_pet_resting");
        internal static readonly int RestTick = IHS.GetStableHashCode("RM_pet_resttick");
        internal static readonly int Rested = IHS.GetStableHashCode("RM_pet_rested");
        internal static readonly int IdleSince = IHS.GetStableHashCode("RM_pet_idlesince");
        // The only food a pet is fed: a bag of up to three at once, each one draining on its own clock.
        internal static readonly int Food = IHS.GetStableHashCode("RM_pet_food");
        internal static readonly int Saddle = IHS.GetStableHashCode("RM_pet_saddle");
        internal static readonly int SaddleQuality = IHS.GetStableHashCode("RM_pet_saddlequality");
        internal static readonly int FollowSince = IHS.GetStableHashCode("RM_pet_followsince");
    }
}
