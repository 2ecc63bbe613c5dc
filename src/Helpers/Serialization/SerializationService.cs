/*
 * Gives callers one object for turning objects into YAML or JSON text and back, using YamlDotNet
 * for YAML and Newtonsoft.Json for JSON. Both YAML pipelines are built once in the constructor and
 * reused. The qlik flag chooses between two converter setups and also changes how Deserialize
 * treats its input. Serialize follows UseYaml and sorts its output through YamlHelper or
 * JsonHelper, so the same object gives the same text.
 */
using System;
using Newtonsoft.Json;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace QopsModule.Helpers.Serialization;

public class SerializationService : ISerializationService
{
	private readonly bool _qlik;

	private readonly QopsConfig _config;

	private readonly ISerializer _yamlSerializer;

	private readonly IDeserializer _yamlDeserializer;

	public bool UseYaml { get; set; }

	/// <summary>
	/// YAML when the config's serialization type says so, JSON otherwise.
	/// </summary>
	public SerializationService(QopsConfig config)
		: this(config.SerializationType == SerializationType.Yaml)
	{
		// This constructor chains to the bool one with qlik left false and then stores the config;
		// the bool constructor leaves _config null.
		_config = config;
	}

	public SerializationService(bool useYaml, bool qlik = false)
	{
		_qlik = qlik;
		UseYaml = useYaml;
		if (qlik)
		{
			_yamlSerializer = new SerializerBuilder().DisableAliases().WithTypeConverter(new FieldValueArrayYamlConverter()).WithQuotingNecessaryStrings(false)
				.WithEventEmitter((IEventEmitter nextEmitter) => new LiteralMultilineEventEmitter(nextEmitter))
				.WithTypeConverter(new UriYamlTypeConverter())
				.WithTypeConverter(new QixEnumConverter())
				.WithTypeConverter(new NaNToDefaultYamlConverter())
				.WithQuotingNecessaryStrings(false)
				.WithTypeConverter(new StringExpressionContainerYamlTypeConverter())
				.Build();
			// Plain scalars read into object-typed members become int, double or bool through
			// InferTypeFromValue; both setups ignore properties that have no matching member.
			_yamlDeserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().WithTypeConverter(new FieldValueArrayYamlConverter()).WithTypeConverter(new UriYamlTypeConverter())
				.WithTypeConverter(new NaNToDefaultYamlConverter())
				.WithNodeTypeResolver(new InferTypeFromValue())
				.Build();
		}
		else
		{
			// The default setup drops null members and empty collections from the YAML it writes.
			_yamlSerializer = new SerializerBuilder().DisableAliases().ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitEmptyCollections)
				.WithTypeConverter(new NaNToDefaultYamlConverter())
				.Build();
			_yamlDeserializer = new DeserializerBuilder().IgnoreUnmatchedProperties()
				.WithTypeConverter(new NaNToDefaultYamlConverter())
				.Build();
		}
	}

	public string Serialize(object obj, bool shouldReplaceAppId = false)
	{
		if (UseYaml)
		{
			return YamlHelper.SortYaml(_yamlSerializer.Serialize(obj));
		}
		return JsonHelper.ReplaceAppIdInJson(JsonHelper.SortJson(obj, shouldReplaceAppId: false, Formatting.Indented), "_self");
	}

	public string SerializeToYaml(object obj)
	{
		return YamlHelper.SortYaml(_yamlSerializer.Serialize(obj));
	}

	public string SerializeToJson(object obj)
	{
		return JsonHelper.SortJson(obj, shouldReplaceAppId: false, Formatting.Indented);
	}

	public T DeserializeYaml<T>(string obj)
	{
		return _yamlDeserializer.Deserialize<T>(obj);
	}

	public T DeserializeJson<T>(string obj)
	{
		return JsonConvert.DeserializeObject<T>(obj);
	}

	public object DeserializeJson(string obj, Type objectType)
	{
		return JsonConvert.DeserializeObject(obj, objectType);
	}

	public object DeserializeYaml(string obj, Type objectType)
	{
		return _yamlDeserializer.Deserialize(obj, objectType);
	}

	public T Deserialize<T>(string obj)
	{
		// In qlik mode each input is checked first: JSON text goes to Newtonsoft, anything else to
		// YAML.
		if (_qlik)
		{
			if (!QsFileAdapter.IsJson(obj))
			{
				return DeserializeYaml<T>(obj);
			}
			return DeserializeJson<T>(obj);
		}
		// Without qlik, input is always parsed as YAML, whatever UseYaml says.
		return _yamlDeserializer.Deserialize<T>(obj);
	}

	public object Deserialize(string obj, Type objectType)
	{
		if (_qlik)
		{
			if (!QsFileAdapter.IsJson(obj))
			{
				return DeserializeYaml(obj, objectType);
			}
			return DeserializeJson(obj, objectType);
		}
		return _yamlDeserializer.Deserialize(obj, objectType);
	}

	public string FileExtension
	{
		get
		{
			if (!UseYaml)
			{
				return ".json";
			}
			return ".yaml";
		}
	}

	/// <summary>
	/// Extension files use .json whatever UseYaml is set to.
	/// </summary>
	public string ExtensionsFileExtension => ".json";
}
