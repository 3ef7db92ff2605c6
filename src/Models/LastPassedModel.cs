/*
 * Plain data holder for a last-run record: integer version, optional timestamp, success flag and
 * optional string value.
 */
using System;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

public class LastPassedModel
{
    public int OnVersion { get; set; }
    public DateTimeOffset? At { get; set; } // Nullable DateTimeOffset
    public bool IsSuccess { get; set; }
    public string? Value { get; set; }
}
