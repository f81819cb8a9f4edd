/*
 * Runs expression code through the Z.Expressions default eval context with the given variables,
 * and records the engine name once a run succeeds. An exception type keeps the failing code and
 * one error for each of two engine names, and builds its message from both.
 */
namespace Quicker.PluginSdk.Expressions;

using System.Runtime.CompilerServices;

internal static class ExpressionEngineBridge
{
    internal const string QkEngine = "QkEval";
    internal const string ZEngine = "Z.Expressions";

    internal static string? LastEngine { get; private set; }

    /// <summary>
    /// Z.Expressions is called on every path. LastEngine is set only after that call returns, so a
    /// call that throws leaves the previous value in place.
    /// </summary>
    internal static object? Execute(string code, IDictionary<string, object?> variables)
    {
        object? result = ExecuteWithZ(code, variables);
        LastEngine = ZEngine;
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static object? ExecuteWithZ(string code, IDictionary<string, object?> variables)
    {
        return Z.Expressions.EvalManager.DefaultContext.Execute(code, variables);
    }
}

public sealed class ExpressionEngineException : Exception
{
    internal ExpressionEngineException(string code, Exception qkError, Exception zError)
        : base(BuildMessage(qkError, zError), zError)
    {
        Code = code;
        QkError = qkError;
        ZError = zError;
    }

    public string Code { get; }

    public Exception QkError { get; }

    public Exception ZError { get; }

    /// <summary>
    /// qkError may be null, and then the message carries only the Z.Expressions part.
    /// </summary>
    private static string BuildMessage(Exception qkError, Exception zError)
    {
        string z = "Z.Expressions: " + zError.Message;
        return qkError == null
            ? "表达式执行失败 — " + z
            : "表达式执行失败 — QkEval: " + qkError.Message + "; " + z;
    }
}
