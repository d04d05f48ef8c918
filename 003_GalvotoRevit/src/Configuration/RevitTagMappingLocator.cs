/*
 * Supplies the tag-mapping file location by returning the injected path service's active user
 * config path, without checking that the file exists.
 */
using System;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

public sealed class RevitTagMappingLocator : ITagMappingLocator
{
    private readonly IRevitTagMappingPathService _pathService;

    public RevitTagMappingLocator(IRevitTagMappingPathService pathService)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
    }

    public string? ResolveMappingFilePath()
    {
        return _pathService.ActiveUserConfigPath;
    }
}
