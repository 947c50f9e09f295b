namespace OlympianArsenal.Runtime
{
    internal static class WeaponIds
    {
        public const int Olympus         = 1;   // WeaponBow  — Aegis Bow
        public const int Chaos           = 2;   // WeaponBow  — Vengeance Bow
        public const int Mjolnir         = 3;   // WeaponAxe  — Hammer of Mjolnir
        public const int Leviathan       = 4;   // WeaponSpear — Leviathan Spear
        public const int ValkyrieChest  = 5;    // ArmorTail Chest — Golden Valkyrie
        public const int ValkyrieLegs   = 6;    // ArmorTail Legs  — Golden Valkyrie
        public const int ValkyrieHelmet = 7;   // Helmet          — Golden Valkyrie
        public const int HuldraPick      = 8;   // WeaponAxe   — Huldra's Axe
        public const int GuardianShield  = 9;   // Shield      — Giant Guardian's Shield
        public const int RageChest       = 10;  // ArmorTail Chest — Rage Armour
        public const int RageLegs        = 11;  // ArmorTail Legs  — Rage Armour
        public const int RageHelmet      = 12;  // Helmet          — Rage Armour
        public const int RageCloak       = 13;  // ArmorTail Cloak — Rage Cloak
        public const int Draupnir        = 14;  // piece    — Draupnir's Ring (placed ring)
        public const int TalonBow        = 15;  // WeaponBow — Eagle's Talon Bow
        public const int RagePelt        = 17;  // Shield    — Rage Pelt
        public const int NemeanCestus    = 22;  // WeaponKnife (Thundereel claws) — Nemean Cestus
        public const int ThorChest      = 18;  // Armor Chest — Thor's Tyrant Set
        public const int ThorLegs       = 19;  // Armor Legs  — Thor's Tyrant Set
        public const int ThorHood       = 20;  // Helmet      — Thor's Tyrant Set
        public const int ThorCloak      = 21;  // Cape        — Thor's Tyrant Set
    }
}
