using System.Collections.Generic;
using Newtonsoft.Json;

namespace Fuse.Core.Sources;
/// <summary>One project from Modrinth's v2 search.</summary>
public sealed record ModrinthHit(
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    long Downloads,
    string ProjectType,
    string IconUrl,
    string DateModified);

/// <summary>
/// Pairs an installed file's sha1 with the Modrinth version that contains it,
/// so the UI can look the project back up without a second round trip.
/// </summary>
public sealed record HashedModrinthVersion(
    string Hash,
    string ProjectId,
    string VersionNumber,
    string VersionName,
    ModrinthVersionFile File);

/// <summary>
/// A catalog entry resolved to a concrete Modrinth version, carrying the
/// primary file's URL and sha1 for download and verification.
/// </summary>
public sealed record ModrinthFile(
    string Url,
    string FileName,
    string Sha1,
    string VersionId,
    List<string> GameVersions);
