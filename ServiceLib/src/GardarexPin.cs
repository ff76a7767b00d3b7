/*
 * A settings entry that ties lists of programs and sites to a server, kept by both its id and its
 * name; a new entry starts enabled with an empty Id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServiceLib;

/// <summary>A pin entry: programs and sites tied to a server by id and name.</summary>
public class GardarexPin
{
    public string Id { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string? Name { get; set; }
    public List<string>? Programs { get; set; }
    public List<string>? Sites { get; set; }

    public string? ServerId { get; set; }

    public string? ServerName { get; set; }
}
