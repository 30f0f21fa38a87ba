namespace Steamworks { internal class __Placeholder {} }
namespace Steamworks.Data { internal class __Placeholder {} }
