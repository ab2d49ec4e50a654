/*
 * Converts the element tree under a Root into a ModelObject tree and writes it, together with
 * field-name metadata for each class, as one JSON line. A stack holds the ModelObject that new
 * children attach to while the visitor descends.
 */
using ZalvaNia.Model;
using System.Text.Json;

namespace ZalvaNia.Persistence;

public class ModelWriter : ModelVisitor, Element.IVisitor, Root.IVisitor
{
    private readonly Stack<ModelObject> _parentStack = new();
    public ModelObject RootObject { get; }

    /// <summary>
    /// The root object is created here and stays at the bottom of the stack.
    /// </summary>
    private ModelWriter(Root root)
    {
        RootObject = new ModelObject(root);
        _parentStack.Push(RootObject);
    }

    public void VisitElement(Element element)
    {
        var parent = _parentStack.Peek();
        var child = new ModelObject(element);
        parent.AddChild(child);
        _parentStack.Push(child);
        VisitChildrenOf(element);
        _parentStack.Pop();
    }

    /// <summary>
    /// The root already has its object, so only its children are visited.
    /// </summary>
    public void VisitRoot(Root element)
    {
        VisitChildrenOf(element);
    }

    public static void StoreModel(Root modelRoot, TextWriter output)
    {
        // Each entry lists the field names that the values from that class's GetFields line up
        // with, keyed by its metadata name.
        List<MetaData> metaData =
        [
            new MetaData(Assembly.MetaName, Assembly.GetFieldNames(new List<string>())),
            new MetaData(CSharpType.MetaName, CSharpType.GetFieldNames(new List<string>())),
            new MetaData(CSharpDelegate.MetaName, CSharpDelegate.GetFieldNames(new List<string>())),
            new MetaData(ElementWithType.MetaName, ElementWithType.GetFieldNames(new List<string>())),
            new MetaData(EnumMember.MetaName, EnumMember.GetFieldNames(new List<string>())),
            new MetaData(Indexer.MetaName, Indexer.GetFieldNames(new List<string>())),
            new MetaData(Method.MetaName, Method.GetFieldNames(new List<string>())),
            new MetaData(Module.MetaName, Module.GetFieldNames(new List<string>())),
            new MetaData(Root.MetaName, Root.GetFieldNames(new List<string>())),
            new MetaData(SourceFile.MetaName, SourceFile.GetFieldNames(new List<string>())),
            new MetaData(Dependency.MetaName, Dependency.GetFieldNames(new List<string>()))
        ];
        var writer = new ModelWriter(modelRoot);
        modelRoot.Accept(writer);
        var model = new Model(metaData, writer.RootObject);
        // The whole model is serialized as a single line of JSON.
        output.WriteLine(JsonSerializer.Serialize(model));
    }
}
