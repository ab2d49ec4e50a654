/*
 * Turns a storable element into its class name and field values for serialization, replacing each
 * dependency list with a sequence of BasicObjects.
 */
using System.Reflection;
using ZalvaNia.Model;

namespace ZalvaNia.Persistence;

public class BasicObject
{
    public string ClassName { get; }
    public IEnumerable<object> Fields { get; }

    private static object MapField(object obj)
    {
        return obj is List<Dependency> deps ? deps.Select(dependency => new BasicObject(dependency)) : obj;
    }
    
    public BasicObject(IStorable element)
    {
        ClassName = element.ClassName;
        var fields = new List<object>();
        element.GetFields(fields);
        // The mapping is lazy: the fields are converted only when the sequence is enumerated, for
        // example by the serializer.
        Fields = fields.Select(MapField);
    }
}
