/*
 * Record carrying error strings alongside pairs of package name and version.
 */
using System.Reflection.Metadata;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace Coder.Core.Programming;

/// <summary>
/// Generated equality compares both arrays by reference, not by their contents.
/// </summary>
public sealed record PackageResult(string[] Errors, (string name, string version)[] Packages);
