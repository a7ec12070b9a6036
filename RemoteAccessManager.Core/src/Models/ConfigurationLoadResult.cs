/*
 * Bundles a loaded configuration with its validation issues and file path; the three required
 * members must be set at construction, while the example-config details are optional.
 */
using System.Collections.Generic;

namespace RemoteAccessManager.Core.Models;

public sealed class ConfigurationLoadResult
{
    public required AppConfiguration Configuration
    {
        get;
        init;
    }

    public required IReadOnlyList<ValidationIssue> ValidationIssues
    {
        get;
        init;
    }

    public required string ConfigPath
    {
        get;
        init;
    }

    public string ExampleConfigPath
    {
        get;
        init;
    }

    public bool ExampleConfigCreated
    {
        get;
        init;
    }
}
