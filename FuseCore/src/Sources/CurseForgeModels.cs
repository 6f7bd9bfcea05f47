/*
 * Immutable records with value equality that hold search hits, project details, downloadable file
 * metadata and dependency links as plain data with no behavior.
 */
using System;
using System.Collections.Generic;

namespace Fuse.Core.Sources;

public sealed record CfHit(int Id, string Slug, string Name, string Summary, string Author, long Downloads, string IconUrl, string ProjectType);
public sealed record CfProject(int Id, string Slug, string Name, string Summary, string DescriptionHtml, List<string> Categories);
/// <summary>
/// GameVersions is an array, so record equality compares it by reference rather than by contents;
/// the same holds for the Categories list in CfProject.
/// </summary>
public sealed record CfFile(int Id, int ModId, string DisplayName, string FileName, string DownloadUrl, long FileLength, string[] GameVersions, string ReleaseType, DateTime FileDate, string Sha1);
public sealed record CfDependency(int ModId, int RelationType);
