namespace BepInEx { internal class __Placeholder {} }
namespace BepInEx.Configuration { internal class __Placeholder {} }
namespace BepInEx.Logging { internal class __Placeholder {} }
namespace BepInEx.Bootstrap { internal class __Placeholder {} }
