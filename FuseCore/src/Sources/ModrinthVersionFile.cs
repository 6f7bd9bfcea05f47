/*
 * Positional records describing a Modrinth version's downloadable file, supported game versions
 * and required dependencies.
 */
using System.Collections.Generic;

namespace Fuse.Core.Sources;

public sealed record ModrinthDependency(
	string ProjectId,
	string VersionId
);

/// <summary>
/// Record equality compares both lists by reference, so matching list contents alone don't make two
/// records equal.
/// </summary>
public sealed record ModrinthVersionFile(
	string Url,
	string FileName,
	string Sha1,
	string VersionId,
	List<string> GameVersions,
	List<ModrinthDependency> RequiredDeps
);
