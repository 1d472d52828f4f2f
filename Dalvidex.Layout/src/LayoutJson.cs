/*
 * The one set of serialiser options for layout JSON: camelCase names, enums by name, the element
 * kind read wherever it stands in its object. A second set writes every property, defaults
 * included, for capturing an element's whole look into a skin override.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Dalvidex.Layout;

internal static class LayoutJson
{
	internal static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		AllowOutOfOrderMetadataProperties = true,
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() },
	};

	/// <summary>
	/// Every property written, so that a captured value equal to a default still
	/// overwrites a different base value.
	/// </summary>
	private static readonly JsonSerializerOptions Whole = new(Options)
	{
		TypeInfoResolver = new DefaultJsonTypeInfoResolver
		{
			Modifiers =
			{
				static info =>
				{
					foreach (var property in info.Properties)
					{
						property.ShouldSerialize = null;
					}
				},
			},
		},
	};

	/// <summary>The element's JSON object with every property present, its kind first.</summary>
	internal static JsonObject ToWholeNode(LayoutElement element) =>
		(JsonObject)JsonSerializer.SerializeToNode(element, Whole)!;

	/// <summary>The element a JSON object describes.</summary>
	internal static LayoutElement FromNode(JsonObject node) =>
		node.Deserialize<LayoutElement>(Options) ?? throw new JsonException("An element deserialised to null.");
}
