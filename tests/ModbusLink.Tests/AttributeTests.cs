/*
 * Checks that the TouchSocket.Core attributes placed on the private Marked class and on its Value
 * property can be read back through reflection with the values given there.
 */
using System.Reflection;
using TouchSocket.Core;

namespace ModbusLink.Tests;

public class AttributeTests
{
    [FastSerializable(typeof(int))]
    [FastSerializable(typeof(string), TypeMode.Self)]
    [GeneratorPackage]
    [PluginRaise(typeof(IDisposable))]
    private class Marked
    {
        [PackageMember(Index = 2, Converter = typeof(string))]
        [GeneratorProperty(TargetType = typeof(int), ActionMode = true)]
        public int Value { get; set; }
    }

    [Fact]
    public void AttributesApplyToATypeAndReadBack()
    {
        var serializable = typeof(Marked).GetCustomAttributes<FastSerializableAttribute>().ToArray();
        // Sorting by name puts Int32 before String, so the check does not depend on the order in
        // which reflection returns the two instances.
        Assert.Equal(new[] { typeof(int), typeof(string) }, serializable.Select(a => a.Type).OrderBy(t => t.Name));
        // The int instance sets no TypeMode, so this check also requires Self to be the default.
        Assert.All(serializable, a => Assert.Equal(TypeMode.Self, a.TypeMode));
        Assert.NotNull(typeof(Marked).GetCustomAttribute<GeneratorPackageAttribute>());
        Assert.Equal(typeof(IDisposable), typeof(Marked).GetCustomAttribute<PluginRaiseAttribute>().PluginType);

        var property = typeof(Marked).GetProperty(nameof(Marked.Value));
        var member = property.GetCustomAttribute<PackageMemberAttribute>();
        // Tuples let one assertion compare both named arguments.
        Assert.Equal((2, typeof(string)), (member.Index, member.Converter));
        var generated = property.GetCustomAttribute<GeneratorPropertyAttribute>();
        Assert.Equal((typeof(int), true), (generated.TargetType, generated.ActionMode));
    }
}
