// Stand-in for the string-protection runtime that MainViewModelBase.6.cs calls. The real one
// decodes strings hidden in the shipped build; this one decodes nothing and returns a placeholder
// naming the key it was asked for.
namespace QualeNia.Core.Data;

internal static class Module
{
    internal static T cp<T>(int key, int salt) => Placeholder<T>(key);
    internal static T cq<T>(int key, int salt) => Placeholder<T>(key);
    internal static T cr<T>(int key, int salt) => Placeholder<T>(key);
    internal static T cs<T>(int key, int salt) => Placeholder<T>(key);
    internal static T cu<T>(int key, int salt) => Placeholder<T>(key);

    private static T Placeholder<T>(int key) => (T)(object)$"[{key}]";
}
