/*
 * Defines the serialized shape of the model: a tree of ModelObjects, the field-name metadata for
 * each element class, and a Model that pairs that metadata with the root.
 */
using ZalvaNia.Model;

namespace ZalvaNia.Persistence;


public class ModelObject: BasicObject {
    public List<ModelObject> Children { get; }

    public ModelObject(Element element) : base(element)
    {
        // Starts with no children; ModelWriter adds them as it walks the element tree.
        Children = [];
    }
    
    public void AddChild(ModelObject child)
    {
        Children.Add(child);
    }
}

public class MetaData
{
    public string MetaName { get; }
    public List<string> FieldNames { get; }

    public MetaData(string metaName, List<string> fieldNames)
    {
        MetaName = metaName;
        FieldNames = fieldNames;
    }
}

public class Model
{
    public List<MetaData> MetaData { get; }
    public ModelObject Root { get; }

    public Model(List<MetaData> metaData, ModelObject root)
    {
        MetaData = metaData;
        Root = root;
    }
}
