// Stand-in for Il2CppInterop: here managed types need no registering with an IL2CPP runtime.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
