// Stand-in for the ink runtime that the game plays its story events with. It keeps the compiled story's text and
// the functions bound to it, and runs no ink.
using System;
using System.Collections.Generic;

namespace Ink.Runtime;

public class Story(string jsonString)
{
    private readonly Dictionary<string, Func<object?>> externalFunctions = [];

    /// <summary>
    /// The compiled story's JSON text, as the story was created with it.
    /// </summary>
    public string Json { get; } = jsonString;

    /// <summary>
    /// Throws when the name is already bound.
    /// </summary>
    public void BindExternalFunction<T>(string funcName, Func<T> func) => externalFunctions.Add(funcName, () => func());
    public void TryUnbindExternalFunction(string funcName) => externalFunctions.Remove(funcName);
    public object? CallExternalFunction(string funcName) => externalFunctions[funcName]();
}

public class Choice
{
    public string text = "";
    public string? choiceId;
    public string? optionalText;
}
