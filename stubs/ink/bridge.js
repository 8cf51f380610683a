// Stand-in for the ink runtime: this bridge hands the work to inkjs (its Compiler and Story).
// The C# side (Ink.Runtime.Story) starts it with node and talks to it over stdin/stdout, one
// JSON object per line. Requests are {"cmd": ...}; each gets {"ok": result, "state": ...} or
// {"error": message}. While ink runs, an EXTERNAL function call is sent as
// {"call": name, "args": [...]} and answered with {"return": null} (the functions are void)
// or {"error": message}; stdin is read synchronously so that the answer reaches ink inside the
// same Continue().
// Ink floats travel as {"float": number}, so that 2.0 stays a float.
"use strict";

const fs = require("fs");
const { Compiler } = require("inkjs/compiler/Compiler");
const { Value, ValueType } = require("inkjs/engine/Value");

let story = null;
let input = Buffer.alloc(0);
let argTypes = [];

function readLine()
{
    const chunk = Buffer.alloc(65536);
    for (;;)
    {
        const end = input.indexOf(10);
        if (end >= 0)
        {
            const line = input.subarray(0, end).toString("utf8");
            input = input.subarray(end + 1);
            return line;
        }
        let count;
        try
        {
            count = fs.readSync(0, chunk, 0, chunk.length, null);
        }
        catch (e)
        {
            if (e.code === "EAGAIN")
            {
                continue;
            }
            if (e.code === "EOF")
            {
                return null;
            }
            throw e;
        }
        if (count === 0)
        {
            return null;
        }
        input = Buffer.concat([input, chunk.subarray(0, count)]);
    }
}

function send(message)
{
    const text = JSON.stringify(message) + "\n";
    const bytes = Buffer.from(text, "utf8");
    let written = 0;
    while (written < bytes.length)
    {
        written += fs.writeSync(1, bytes, written, bytes.length - written);
    }
}

// An ink runtime value as it goes on the wire.
function toWire(value, type)
{
    if (value === null || value === undefined)
    {
        return null;
    }
    switch (type)
    {
        case ValueType.Float:
            return { float: value };
        case ValueType.Int:
        case ValueType.Bool:
        case ValueType.String:
            return value;
        default:
            return String(value);
    }
}

function state()
{
    return {
        canContinue: story.canContinue,
        tags: story.currentTags,
        choices: story.currentChoices.map((c) => ({
            text: c.text,
            index: c.index,
            sourcePath: c.sourcePath,
            pathStringOnChoice: c.pathStringOnChoice,
            tags: c.tags,
        })),
    };
}

function compile(source)
{
    const compiler = new Compiler(source);
    let compiled = null;
    try
    {
        compiled = compiler.Compile();
    }
    catch (e)
    {
        if (compiler.errors.length === 0)
        {
            throw e;
        }
    }
    if (compiler.errors.length > 0 || compiled === null)
    {
        throw new Error("Ink compile failed:\n" + compiler.errors.join("\n"));
    }
    story = compiled;
    // The bound functions get plain JS values; the types of the arguments are read here first
    // so that the C# side can tell an int from a whole float.
    const callExternal = story.CallExternalFunction.bind(story);
    story.CallExternalFunction = (name, count) =>
    {
        const stack = story.state.evaluationStack;
        argTypes = stack.slice(stack.length - count).map((v) => v.valueType);
        callExternal(name, count);
    };
}

function bind(name)
{
    story.BindExternalFunctionGeneral(name, (args) =>
    {
        const types = argTypes;
        send({ call: name, args: args.map((a, i) => toWire(a, types[i])) });
        const reply = waitForReturn();
        if ("error" in reply)
        {
            throw new Error(reply.error);
        }
        return null;
    }, false);
}

function setVariable(name, value)
{
    const variables = story.variablesState;
    if (value === null || typeof value !== "object")
    {
        variables.$(name, value);
        return;
    }
    if (!variables.GlobalVariableExistsWithName(name))
    {
        throw new Error("Cannot assign to a variable (" + name + ") that hasn't been declared in the story");
    }
    variables.SetGlobal(name, Value.Create(value.float, ValueType.Float));
}

function handle(request)
{
    switch (request.cmd)
    {
        case "compile":
            compile(request.source);
            return { ok: null, state: state() };
        case "continue":
            return { ok: story.Continue(), state: state() };
        case "choose":
            story.ChooseChoiceIndex(request.index);
            return { ok: null, state: state() };
        case "choosePath":
            story.ChoosePathString(request.path);
            return { ok: null, state: state() };
        case "bind":
            bind(request.name);
            return { ok: null };
        case "get":
        {
            const value = story.variablesState.GetVariableWithName(request.name);
            return { ok: value === null ? null : toWire(value.value, value.valueType) };
        }
        case "set":
            setVariable(request.name, request.value);
            return { ok: null };
        default:
            throw new Error("Unknown request: " + request.cmd);
    }
}

function answer(request)
{
    try
    {
        send(handle(request));
    }
    catch (e)
    {
        send({ error: e && e.message ? e.message : String(e) });
    }
}

// Waits for the answer to an external call; requests made by the C# function meanwhile (such as
// reading a variable) are served as they come.
function waitForReturn()
{
    for (;;)
    {
        const line = readLine();
        if (line === null)
        {
            process.exit(0);
        }
        const message = JSON.parse(line);
        if ("cmd" in message)
        {
            answer(message);
        }
        else
        {
            return message;
        }
    }
}

for (;;)
{
    const line = readLine();
    if (line === null)
    {
        break;
    }
    if (line.trim() !== "")
    {
        answer(JSON.parse(line));
    }
}
