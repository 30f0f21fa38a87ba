// Stand-in for the game's player upgrade item components (ItemUpgradePlayerHealth, ...): each marks an upgrade item with the upgrade it gives (see ItemUpgrade.Upgrades).
using UnityEngine;

public partial class ItemUpgradePlayerHealth : MonoBehaviour { }

public partial class ItemUpgradePlayerEnergy : MonoBehaviour { }

public partial class ItemUpgradePlayerGrabStrength : MonoBehaviour { }

public partial class ItemUpgradePlayerSprintSpeed : MonoBehaviour { }

public partial class ItemUpgradePlayerGrabRange : MonoBehaviour { }

public partial class ItemUpgradePlayerExtraJump : MonoBehaviour { }

public partial class ItemUpgradePlayerGrabThrow : MonoBehaviour { }

public partial class ItemUpgradePlayerTumbleLaunch : MonoBehaviour { }

public partial class ItemUpgradePlayerCrouchRest : MonoBehaviour { }

public partial class ItemUpgradePlayerTumbleClimb : MonoBehaviour { }

public partial class ItemUpgradePlayerTumbleWings : MonoBehaviour { }

public partial class ItemUpgradeDeathHeadBattery : MonoBehaviour { }

public partial class ItemUpgradeMapPlayerCount : MonoBehaviour { }
