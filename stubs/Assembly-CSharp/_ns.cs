namespace __AssemblyCSharp { internal class __Placeholder {} }
