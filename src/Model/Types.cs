/*
 * Describes type information for the model. AType wraps a type symbol and prints it, Parameter
 * classifies a parameter symbol by how it is passed, and FunctionType combines a return type with
 * parameters into a compact signature string.
 */
using Microsoft.CodeAnalysis;

namespace ZalvaNia.Model;

public class AType(ITypeSymbol type)
{
    public ITypeSymbol Type { get; } = type;

    public static string GetTypeName(ITypeSymbol type)
    {
        // A null symbol prints as "Unknown" instead of throwing.
        return type?.ToString() ?? "Unknown";
    }

    public override string ToString()
    {
        return GetTypeName(Type);
    }
}

public class Parameter
{
    private readonly IParameterSymbol _param;
    public ParameterKind Kind { get; }

    public Parameter(IParameterSymbol param)
    {
        _param = param;
        // Params and this are checked before the ref kind, so a params parameter or an extension
        // receiver never reports Ref, Out or In.
        if (param.IsParams)
        {
            Kind = ParameterKind.Params;
        }
        else if (param.IsThis)
        {
            Kind = ParameterKind.This;
        }
        else
        {
            switch (param.RefKind)
            {
                case RefKind.None:
                    Kind = ParameterKind.Normal;
                    break;
                case RefKind.Ref:
                    Kind = ParameterKind.Ref;
                    break;
                case RefKind.Out:
                    Kind = ParameterKind.Out;
                    break;
                case RefKind.In:
                    Kind = ParameterKind.In;
                    break;
            }
        }
    }

    public ITypeSymbol Type => _param.Type;

    public override string ToString()
    {
        if (Kind == ParameterKind.Normal)
        {
            return AType.GetTypeName(Type);
        }

        // Any kind other than Normal is prefixed with its lowercased name: Out with type int gives
        // "out int".
        return Kind.ToString().ToLower() + " " + AType.GetTypeName(Type);
    }
}

public class FunctionType : AType
{
    public Parameter[] Parameters { get; }

    public FunctionType(ITypeSymbol returnType, IList<IParameterSymbol> arguments) : base(returnType)
    {
        Parameters = new Parameter[arguments.Count];
        var index = 0;
        foreach (var argument in arguments)
        {
            Parameters[index++] = new Parameter(argument);
        }
    }

    public FunctionType(ITypeSymbol returnType) : base(returnType)
    {
        Parameters = Array.Empty<Parameter>();
    }
        
    public override string ToString()
    {
        // Parameters are joined with semicolons, and the return type follows a colon: (int, ref
        // string) returning bool gives "(int;ref string):bool".
        var parameters = string.Join(";", Parameters.Select(a => a.ToString()));
        return "(" + parameters + "):" + base.ToString();
    }
}
