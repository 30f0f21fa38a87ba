namespace TMPro { internal class __Placeholder {} }
