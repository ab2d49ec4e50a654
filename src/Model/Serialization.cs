/*
 * Defines what storable model objects expose: meta name, fields, children.
 */
namespace ZalvaNia.Model;

public interface IStorable
{
    public string ClassName { get; }
    public void GetFields(List< object > fields);
}

public interface IStorableWithChildren< T > : IStorable
{
    public List< T > Children { get; }
}
