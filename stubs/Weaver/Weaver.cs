// Stand-in for Mirror's weaver: a source generator, not Mirror's. At build time each call of a [Command],
// [ClientRpc] or [TargetRpc] method is intercepted (C# interceptors) and handed to Mirror.RemoteCalls.Send,
// which sends it across the network; the side that receives it runs the method's own body.
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

[Generator]
public class Weaver : IIncrementalGenerator
{
    static readonly string[] remoteAttributes = { "Mirror.CommandAttribute", "Mirror.ClientRpcAttribute", "Mirror.TargetRpcAttribute" };

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var calls = context.SyntaxProvider.CreateSyntaxProvider(
            (node, _) => node is InvocationExpressionSyntax,
            (syntax, _) => Intercept((InvocationExpressionSyntax)syntax.Node, syntax.SemanticModel))
            .Where(call => call != null).Collect();

        context.RegisterSourceOutput(calls, (output, list) => output.AddSource("RemoteCalls.g.cs",
            "namespace System.Runtime.CompilerServices { [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)] " +
            "file sealed class InterceptsLocationAttribute : System.Attribute { public InterceptsLocationAttribute(int version, string data) { } } }\n" +
            "namespace Mirror.Weaved { file static class RemoteCalls {\n" +
            string.Concat(list.Select((call, i) => call.Replace("@", i.ToString()))) + "} }\n"));
    }

    /// <summary>
    /// Only direct call expressions are rerouted, so a call made another way, such as through a
    /// delegate, runs the body on the calling side; Mirror's weaver rewrites the method itself, so
    /// every call is sent.
    /// </summary>
    static string Intercept(InvocationExpressionSyntax invocation, SemanticModel model)
    {
        if (!(model.GetSymbolInfo(invocation).Symbol is IMethodSymbol method)
            || !method.GetAttributes().Any(attribute => remoteAttributes.Contains(attribute.AttributeClass?.ToDisplayString())))
            return null;

        var location = model.GetInterceptableLocation(invocation);
        string parameters = string.Concat(method.Parameters.Select((parameter, i) => $", {parameter.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)} p{i}"));
        string arguments = string.Join(", ", method.Parameters.Select((parameter, i) => $"p{i}"));

        return $"[System.Runtime.CompilerServices.InterceptsLocation({location.Version}, \"{location.Data}\")]\n" +
               $"public static void Call@(this {method.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)} self{parameters}) " +
               $"=> global::Mirror.RemoteCalls.Send(self, \"{method.Name}\", new object[] {{ {arguments} }});\n";
    }
}
