using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using global::Providers.AI.Providers;

namespace Providers.AI;

public sealed class AiProviderVaultService : IAiProviderSettingsStore
{
	private sealed class LegacyFacePageSettings
	{
		public string OpenAiApiKey { get; set; } = "";

		public string GeminiApiKey { get; set; } = "";

		public string GroqApiKey { get; set; } = "";

		public Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> SelectedProviderApiKeys { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultTextModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultVisionModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultImageModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public void ClearSecrets()
		{
			OpenAiApiKey = string.Empty;
			GeminiApiKey = string.Empty;
			GroqApiKey = string.Empty;
			foreach (Dictionary<string, string> obj in ProviderApiKeys.Values)
			{
				string[] array4 = obj.Keys.ToArray();
				foreach (string text in array4)
				{
					obj[text] = string.Empty;
				}
			}
		}
	}

	private sealed class AiProviderSettingsSnapshot : IAiProviderSettings
	{
		public string OpenAiApiKey { get; set; } = "";

		public string GeminiApiKey { get; set; } = "";

		public string GroqApiKey { get; set; } = "";

		public Dictionary<string, Dictionary<string, string>> ProviderApiKeys { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> SelectedProviderApiKeys { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultTextModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultVisionModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultImageModels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public Dictionary<string, string> DefaultProviders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	private sealed class EncryptedExportEnvelope
	{
		public int Iterations { get; set; }

		public string Format { get; set; } = "";

		public string Salt { get; set; } = "";

		public string Nonce { get; set; } = "";

		public string Tag { get; set; } = "";

		public string Ciphertext { get; set; } = "";
	}

	private const int MinimumPasswordLength = 8;

	private const int Pbkdf2Iterations = 600000;

	private const string EncryptedExportMarker = "Galvaza.AiProviderVault.Encrypted.v1";

	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = true
	};

	private static readonly byte[] DpapiEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("Galvaza.Providers.AiProviderVault.v1"));

	private readonly string _vaultPath;

	private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

	public string VaultPath => _vaultPath;

	public AiProviderVaultService(string? storageDirectory = null)
	{
		string path = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galvaza", "Providers");
		string invariant = string.Concat(Environment.UserName.Select((char character) => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
		_vaultPath = Path.Combine(path, "providers-" + invariant + ".vault");
	}

	public AiProviderVaultDocument LoadDocument()
	{
		_gate.Wait();
		try
		{
			return ReadDocument();
		}
		finally
		{
			_gate.Release();
		}
	}

	public IAiProviderSettings Load()
	{
		return CreateSettings(LoadDocument());
	}

	public void Save(IAiProviderSettings settings)
	{
		throw new NotSupportedException("AI provider settings are read-only in consuming applications. Use the Providers manager to edit them.");
	}

	public void SaveDefaults(IAiProviderSettings settings)
	{
		if (settings == null)
		{
			throw new ArgumentNullException("settings");
		}
		_gate.Wait();
		try
		{
			AiProviderVaultDocument aiProviderVaultDocument = ReadDocument();
			aiProviderVaultDocument.DefaultProviders = new Dictionary<string, string>(settings.DefaultProviders, StringComparer.OrdinalIgnoreCase);
			aiProviderVaultDocument.DefaultTextModels = new Dictionary<string, string>(settings.DefaultTextModels, StringComparer.OrdinalIgnoreCase);
			aiProviderVaultDocument.DefaultVisionModels = new Dictionary<string, string>(settings.DefaultVisionModels, StringComparer.OrdinalIgnoreCase);
			aiProviderVaultDocument.DefaultImageModels = new Dictionary<string, string>(settings.DefaultImageModels, StringComparer.OrdinalIgnoreCase);
			Validate(aiProviderVaultDocument);
			WriteDocument(aiProviderVaultDocument);
		}
		finally
		{
			_gate.Release();
		}
	}

	public void SaveDocument(AiProviderVaultDocument document)
	{
		if (document == null)
		{
			throw new ArgumentNullException("document");
		}
		Validate(document);
		_gate.Wait();
		try
		{
			WriteDocument(document);
		}
		finally
		{
			_gate.Release();
		}
	}

	public void Export(string filePath, string? password = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath, "filePath");
		AiProviderVaultDocument document = LoadDocument();
		byte[] array = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
		try
		{
			byte[] array2 = (string.IsNullOrEmpty(password) ? array.ToArray() : EncryptExport(array, password));
			try
			{
				File.WriteAllBytes(Path.GetFullPath(filePath), array2);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(array2);
			}
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array);
			ClearSecrets(document);
		}
	}

	public int ImportFacePageVault(string? filePath = null)
	{
		string path = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FbPageManager", "vault.dat");
		if (!File.Exists(path))
		{
			throw new FileNotFoundException("The original FacePage vault was not found.", path);
		}
		byte[] array = File.ReadAllBytes(path);
		byte[]? array2 = null;
		LegacyFacePageSettings legacySettings;
		try
		{
			array2 = ProtectedData.Unprotect(array, null, DataProtectionScope.CurrentUser);
			JsonSerializerOptions legacyOptions = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			};
			legacySettings = JsonSerializer.Deserialize<LegacyFacePageSettings>(array2, legacyOptions) ?? throw new InvalidDataException("The FacePage vault did not contain valid settings.");
		}
		catch (CryptographicException innerException)
		{
			throw new InvalidDataException("The FacePage vault cannot be opened by this Windows user.", innerException);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array);
			if (array2 != null)
			{
				CryptographicOperations.ZeroMemory(array2);
			}
		}
		int importedKeys = 0;
		_gate.Wait();
		try
		{
			AiProviderVaultDocument document = ReadDocument();
			foreach (var (rawProviderId, providerKeys) in legacySettings.ProviderApiKeys)
			{
				string providerId = NormalizeProviderId(rawProviderId);
				EnsureProvider(document, providerId);
				foreach (var (name, text) in providerKeys)
				{
					if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(text))
					{
						UpsertKey(document, providerId, name, text);
						importedKeys++;
					}
				}
			}
			ImportLegacyKey(document, "OpenAI", "FacePage OpenAI key", legacySettings.OpenAiApiKey, ref importedKeys);
			ImportLegacyKey(document, "Gemini", "FacePage Gemini key", legacySettings.GeminiApiKey, ref importedKeys);
			ImportLegacyKey(document, "Groq", "FacePage Groq key", legacySettings.GroqApiKey, ref importedKeys);
			foreach (KeyValuePair<string, string> pair in legacySettings.SelectedProviderApiKeys)
			{
				string providerId = NormalizeProviderId(pair.Key);
				string selectedKey = pair.Value;
				if (document.Keys.Any((AiProviderVaultKey key) => string.Equals(key.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(key.Name, selectedKey, StringComparison.OrdinalIgnoreCase)))
				{
					document.SelectedKeys[providerId] = selectedKey;
				}
			}
			ImportLegacyModels(document, legacySettings.DefaultTextModels, AiModelCapability.TextGeneration);
			ImportLegacyModels(document, legacySettings.DefaultVisionModels, AiModelCapability.TextGeneration | AiModelCapability.ImageInput);
			ImportLegacyModels(document, legacySettings.DefaultImageModels, AiModelCapability.ImageGeneration);
			Validate(document);
			WriteDocument(document);
			ClearSecrets(document);
		}
		finally
		{
			_gate.Release();
		}
		legacySettings.ClearSecrets();
		string fileName = Path.Combine(AppContext.BaseDirectory, "Assets", "AIProviders.json");
		if (File.Exists(fileName))
		{
			Import(fileName);
		}
		return importedKeys;
	}

	public void Import(string filePath, string? password = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath, "filePath");
		byte[] array = File.ReadAllBytes(Path.GetFullPath(filePath));
		byte[]? array2 = null;
		try
		{
			if (IsProviderInventory(array))
			{
				ImportProviderInventory(array);
				return;
			}
			array2 = (IsEncryptedExport(array) ? DecryptExport(array, password) : array.ToArray());
			AiProviderVaultDocument aiProviderVaultDocument = JsonSerializer.Deserialize<AiProviderVaultDocument>(array2) ?? throw new InvalidDataException("The selected file does not contain a provider vault.");
			Validate(aiProviderVaultDocument);
			SaveDocument(aiProviderVaultDocument);
			ClearSecrets(aiProviderVaultDocument);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array);
			if (array2 != null)
			{
				CryptographicOperations.ZeroMemory(array2);
			}
		}
	}

	private AiProviderVaultDocument ReadDocument()
	{
		if (!File.Exists(_vaultPath))
		{
			AiProviderVaultDocument aiProviderVaultDocument = CreateInitialDocument();
			WriteDocument(aiProviderVaultDocument);
			return aiProviderVaultDocument;
		}
		byte[] array = File.ReadAllBytes(_vaultPath);
		byte[]? array2 = null;
		try
		{
			array2 = ProtectedData.Unprotect(array, DpapiEntropy, DataProtectionScope.CurrentUser);
			AiProviderVaultDocument aiProviderVaultDocument = JsonSerializer.Deserialize<AiProviderVaultDocument>(array2) ?? throw new InvalidDataException("The AI provider vault is empty or invalid.");
			using JsonDocument jsonDocument = JsonDocument.Parse(array2);
			JsonElement root = jsonDocument.RootElement;
			if (root.TryGetProperty("Models", out var modelsElement) && modelsElement.ValueKind == JsonValueKind.Array)
			{
				DateTimeOffset value = new DateTimeOffset(File.GetLastWriteTimeUtc(_vaultPath), TimeSpan.Zero);
				JsonElement[] array3 = modelsElement.EnumerateArray().ToArray();
				for (int k = 0; k < Math.Min(array3.Length, aiProviderVaultDocument.Models.Count); k++)
				{
					JsonElement jsonElement = array3[k];
					if (!jsonElement.TryGetProperty("AddedUtc", out root) && !jsonElement.TryGetProperty("addedUtc", out root))
					{
						aiProviderVaultDocument.Models[k].AddedUtc = value;
					}
				}
				if (array3.Any((JsonElement model) => !model.TryGetProperty("AddedUtc", out var added) && !model.TryGetProperty("addedUtc", out added)))
				{
					WriteDocument(aiProviderVaultDocument);
				}
			}
			return aiProviderVaultDocument;
		}
		catch (CryptographicException innerException)
		{
			throw new InvalidDataException("The AI provider vault cannot be opened by this Windows user. Restore the original profile or import a provider-vault export.", innerException);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array);
			if (array2 != null)
			{
				CryptographicOperations.ZeroMemory(array2);
			}
		}
	}

	private void WriteDocument(AiProviderVaultDocument document)
	{
		string? directoryName = Path.GetDirectoryName(_vaultPath);
		if (directoryName == null)
		{
			throw new InvalidOperationException("The provider vault path has no parent directory.");
		}
		Directory.CreateDirectory(directoryName);
		byte[] array = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
		byte[]? array2 = null;
		string destinationFileName = _vaultPath + ".tmp";
		try
		{
			array2 = ProtectedData.Protect(array, DpapiEntropy, DataProtectionScope.CurrentUser);
			File.WriteAllBytes(destinationFileName, array2);
			File.Move(destinationFileName, _vaultPath, overwrite: true);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array);
			if (array2 != null)
			{
				CryptographicOperations.ZeroMemory(array2);
			}
			if (File.Exists(destinationFileName))
			{
				File.Delete(destinationFileName);
			}
		}
	}

	private void ImportProviderInventory(ReadOnlySpan<byte> inventoryBytes)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(inventoryBytes.ToArray());
		JsonElement providersElement;
		if (!jsonDocument.RootElement.TryGetProperty("providers", out providersElement) || providersElement.ValueKind != JsonValueKind.Array)
		{
			throw new InvalidDataException("The provider inventory does not contain a providers array.");
		}
		AiProviderVaultDocument document = LoadDocument();
		foreach (JsonElement item in providersElement.EnumerateArray())
		{
			string? type = ReadString(item, "name");
			if (string.IsNullOrWhiteSpace(type))
			{
				continue;
			}
			string text = ReadString(item, "endpointUrl") ?? string.Empty;
			AiProviderVaultProvider? aiProviderVaultProvider = document.Providers.FirstOrDefault((AiProviderVaultProvider provider) => string.Equals(provider.Id, type, StringComparison.OrdinalIgnoreCase));
			if (aiProviderVaultProvider == null)
			{
				aiProviderVaultProvider = new AiProviderVaultProvider
				{
					Id = type,
					Name = type,
					AuthenticationMode = GetDefaultAuthenticationMode(type)
				};
				document.Providers.Add(aiProviderVaultProvider);
			}
			if (!string.IsNullOrWhiteSpace(text))
			{
				aiProviderVaultProvider.Endpoint = text;
			}
			if (item.TryGetProperty("models", out var value) && value.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement item2 in value.EnumerateArray())
				{
					string? modelId = ((item2.ValueKind == JsonValueKind.String) ? item2.GetString() : ReadString(item2, "id"));
					if (!string.IsNullOrWhiteSpace(modelId) && !document.Models.Any((AiProviderVaultModel model) => string.Equals(model.ProviderId, type, StringComparison.OrdinalIgnoreCase) && string.Equals(model.Id, modelId, StringComparison.OrdinalIgnoreCase)))
					{
						document.Models.Add(new AiProviderVaultModel
						{
							ProviderId = type,
							Id = modelId,
							DisplayName = modelId,
							Details = "Imported model ID from the current-user AI provider inventory.",
							Capabilities = InferCapabilities(modelId)
						});
					}
				}
			}
			if (!item.TryGetProperty("keys", out var value2) || value2.ValueKind != JsonValueKind.Array)
			{
				continue;
			}
			foreach (JsonElement item3 in value2.EnumerateArray())
			{
				string? text2 = ReadString(item3, "name");
				string? text3 = ReadString(item3, "encryptedValue");
				if (string.IsNullOrWhiteSpace(text2) || string.IsNullOrWhiteSpace(text3))
				{
					continue;
				}
				string prefix = "dpapi-currentuser:";
				if (!text3.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException($"The inventory key named '{text2}' for {type} is not encrypted with Windows DPAPI CurrentUser.");
				}
				byte[] array = Convert.FromBase64String(text3.Substring(prefix.Length));
				byte[] array2 = ProtectedData.Unprotect(array, null, DataProtectionScope.CurrentUser);
				try
				{
					string text4 = Encoding.UTF8.GetString(array2);
					if (string.IsNullOrWhiteSpace(text4))
					{
						continue;
					}
					AiProviderVaultKey? aiProviderVaultKey = document.Keys.FirstOrDefault((AiProviderVaultKey key) => string.Equals(key.ProviderId, type, StringComparison.OrdinalIgnoreCase) && string.Equals(key.Name, text2, StringComparison.OrdinalIgnoreCase));
					if (aiProviderVaultKey == null)
					{
						document.Keys.Add(new AiProviderVaultKey
						{
							ProviderId = type,
							Name = text2,
							Value = text4
						});
					}
					else
					{
						aiProviderVaultKey.Value = text4;
					}
					document.SelectedKeys.TryAdd(type, text2);
				}
				finally
				{
					CryptographicOperations.ZeroMemory(array);
					CryptographicOperations.ZeroMemory(array2);
				}
			}
		}
		SaveDocument(document);
		ClearSecrets(document);
	}

	private static bool IsProviderInventory(ReadOnlySpan<byte> input)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(input.ToArray());
		return jsonDocument.RootElement.ValueKind == JsonValueKind.Object && jsonDocument.RootElement.TryGetProperty("providers", out var value) && value.ValueKind == JsonValueKind.Array;
	}

	private static string? ReadString(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return value.GetString();
	}

	private static void ImportLegacyKey(AiProviderVaultDocument document, string providerId, string name, string value, ref int importedKeys)
	{
		if (!string.IsNullOrWhiteSpace(value))
		{
			EnsureProvider(document, providerId);
			UpsertKey(document, providerId, name, value);
			importedKeys++;
		}
	}

	private static void UpsertKey(AiProviderVaultDocument document, string providerId, string name, string value)
	{
		AiProviderVaultKey? aiProviderVaultKey = document.Keys.FirstOrDefault((AiProviderVaultKey item) => string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
		if (aiProviderVaultKey == null)
		{
			document.Keys.Add(new AiProviderVaultKey
			{
				ProviderId = providerId,
				Name = name,
				Value = value
			});
		}
		else
		{
			aiProviderVaultKey.Value = value;
		}
		document.SelectedKeys.TryAdd(providerId, name);
	}

	private static string NormalizeProviderId(string providerId)
	{
		return providerId.Trim().ToUpperInvariant() switch
		{
			"CHATGPT" => "OpenAI", 
			"OPENAI" => "OpenAI", 
			"IMAGEN" => "Gemini", 
			"GEMINI" => "Gemini", 
			_ => providerId.Trim(), 
		};
	}

	private static void EnsureProvider(AiProviderVaultDocument document, string providerId)
	{
		if (document.Providers.Any((AiProviderVaultProvider provider) => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}
		if (AiModelGroups.TryResolveRuntimeProvider(providerId, out var provider))
		{
			IAiProviderDefinition definition = AiProviderRegistry.Get(provider);
			document.Providers.Add(new AiProviderVaultProvider
			{
				Id = providerId,
				Name = providerId,
				Endpoint = definition.DefaultApiEndpoint,
				ModelsEndpoint = definition.DefaultModelsEndpoint
			});
		}
		else
		{
			document.Providers.Add(new AiProviderVaultProvider
			{
				Id = providerId,
				Name = providerId
			});
		}
	}

	private static void ImportLegacyModels(AiProviderVaultDocument document, Dictionary<string, string> models, AiModelCapability capability)
	{
		foreach (var (rawProviderId, modelId) in models)
		{
			if (string.IsNullOrWhiteSpace(modelId))
			{
				continue;
			}
			string providerId = NormalizeProviderId(rawProviderId);
			EnsureProvider(document, providerId);
			AiProviderVaultModel? aiProviderVaultModel = document.Models.FirstOrDefault((AiProviderVaultModel item) => string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Id, modelId, StringComparison.OrdinalIgnoreCase));
			if (aiProviderVaultModel == null)
			{
				document.Models.Add(new AiProviderVaultModel
				{
					ProviderId = providerId,
					Id = modelId,
					DisplayName = modelId
				});
			}
			else
			{
				aiProviderVaultModel.Capabilities |= capability;
			}
			if (aiProviderVaultModel == null)
			{
				document.Models.Last().Capabilities = capability;
			}
		}
	}

	internal static AiModelCapability InferCapabilities(string modelId)
	{
		string text = modelId.ToLowerInvariant();
		if (text.Contains("embed") || text.Contains("rerank") || text.Contains("whisper") || text.Contains("tts") || text.Contains("audio") || text.Contains("moderation"))
		{
			return AiModelCapability.None;
		}
		AiModelCapability aiModelCapability = AiModelCapability.TextGeneration;
		if (text.Contains("vision") || text.Contains("-vl") || text.Contains("llava") || text.Contains("4o"))
		{
			aiModelCapability |= AiModelCapability.ImageInput;
		}
		if (text.Contains("imagen") || text.Contains("dall-e") || text.Contains("imagegen") || text.Contains("image-generation"))
		{
			return AiModelCapability.ImageGeneration;
		}
		return aiModelCapability;
	}

	private static AiProviderVaultDocument CreateInitialDocument()
	{
		return new AiProviderVaultDocument
		{
			Providers = (from definition in AiProviderRegistry.All
			select new AiProviderVaultProvider
			{
				Id = definition.Key.ToString(),
				Name = definition.Key.ToString(),
				Endpoint = definition.DefaultApiEndpoint,
				ModelsEndpoint = definition.DefaultModelsEndpoint,
				AuthenticationMode = GetDefaultAuthenticationMode(definition.Key.ToString())
			}).ToList()
		};
	}

	private static string GetDefaultAuthenticationMode(string providerId)
	{
		if (providerId.Equals("Copilot", StringComparison.OrdinalIgnoreCase))
		{
			return "GitHub Copilot sign-in";
		}
		if (providerId.Equals("Ollama", StringComparison.OrdinalIgnoreCase))
		{
			return "Local / no key";
		}
		return "API key";
	}

	private static IAiProviderSettings CreateSettings(AiProviderVaultDocument document)
	{
		AiProviderSettingsSnapshot aiProviderSettingsSnapshot = new AiProviderSettingsSnapshot
		{
			ProviderApiKeys = document.Keys.Where((AiProviderVaultKey key) => !string.IsNullOrWhiteSpace(key.ProviderId) && !string.IsNullOrWhiteSpace(key.Name)).GroupBy((AiProviderVaultKey key) => key.ProviderId, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, AiProviderVaultKey> group) => group.Key, (IGrouping<string, AiProviderVaultKey> group) => group.GroupBy((AiProviderVaultKey key) => key.Name, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, AiProviderVaultKey> keys) => keys.Key, (IGrouping<string, AiProviderVaultKey> keys) => keys.Last().Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
			SelectedProviderApiKeys = new Dictionary<string, string>(document.SelectedKeys, StringComparer.OrdinalIgnoreCase),
			DefaultTextModels = new Dictionary<string, string>(document.DefaultTextModels ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
			DefaultVisionModels = new Dictionary<string, string>(document.DefaultVisionModels ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
			DefaultImageModels = new Dictionary<string, string>(document.DefaultImageModels ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
			DefaultProviders = new Dictionary<string, string>(document.DefaultProviders ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
		};
		aiProviderSettingsSnapshot.OpenAiApiKey = GetSelectedKey(aiProviderSettingsSnapshot, "OpenAI");
		aiProviderSettingsSnapshot.GeminiApiKey = GetSelectedKey(aiProviderSettingsSnapshot, "Gemini");
		aiProviderSettingsSnapshot.GroqApiKey = GetSelectedKey(aiProviderSettingsSnapshot, "Groq");
		return aiProviderSettingsSnapshot;
	}

	private static string GetSelectedKey(AiProviderSettingsSnapshot settings, string providerId)
	{
		if (!settings.ProviderApiKeys.TryGetValue(providerId, out var value))
		{
			return string.Empty;
		}
		string? key = settings.SelectedProviderApiKeys.GetValueOrDefault(providerId);
		if (key != null && value.TryGetValue(key, out var value2))
		{
			return value2;
		}
		return value.Values.FirstOrDefault() ?? string.Empty;
	}

	private static void Validate(AiProviderVaultDocument document)
	{
		if (document.SchemaVersion != 1)
		{
			throw new InvalidDataException($"Unsupported provider vault schema version {document.SchemaVersion}.");
		}
		if (document.Providers.Any((AiProviderVaultProvider provider) => string.IsNullOrWhiteSpace(provider.Id) || string.IsNullOrWhiteSpace(provider.Name)))
		{
			throw new InvalidDataException("Every provider must have an ID and a name.");
		}
		if (document.Models.Any((AiProviderVaultModel model) => string.IsNullOrWhiteSpace(model.ProviderId) || string.IsNullOrWhiteSpace(model.Id)))
		{
			throw new InvalidDataException("Every model must have a provider ID and model ID.");
		}
		if (document.Keys.Any((AiProviderVaultKey key) => string.IsNullOrWhiteSpace(key.ProviderId) || string.IsNullOrWhiteSpace(key.Name)))
		{
			throw new InvalidDataException("Every key must have a provider ID and a name.");
		}
		if (document.TaskDefaults.Any((KeyValuePair<string, AiTaskProviderSelection> pair) => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value.ProviderId) || string.IsNullOrWhiteSpace(pair.Value.ModelId)))
		{
			throw new InvalidDataException("Every AI task default must have a usage name, provider ID, and model ID.");
		}
		EnsureUnique(document.Providers.Select((AiProviderVaultProvider provider) => provider.Id), "provider ID");
		EnsureUnique(document.Models.Select((AiProviderVaultModel model) => model.ProviderId + "\0" + model.Id), "provider/model ID");
		EnsureUnique(document.Keys.Select((AiProviderVaultKey key) => key.ProviderId + "\0" + key.Name), "provider/key name");
	}

	private static void EnsureUnique(IEnumerable<string> values, string description)
	{
		if (values.GroupBy((string value) => value, StringComparer.OrdinalIgnoreCase).Any((IGrouping<string, string> group) => group.Count() > 1))
		{
			throw new InvalidDataException("The provider vault contains a duplicate " + description + ".");
		}
	}

	private static byte[] EncryptExport(ReadOnlySpan<byte> plaintext, string password)
	{
		ValidatePassword(password);
		byte[] array = RandomNumberGenerator.GetBytes(16);
		byte[] array2 = RandomNumberGenerator.GetBytes(12);
		byte[] array3 = Rfc2898DeriveBytes.Pbkdf2(password, array, 600000, HashAlgorithmName.SHA256, 32);
		byte[] array4 = new byte[plaintext.Length];
		byte[] array5 = new byte[16];
		try
		{
			using AesGcm aesGcm = new AesGcm(array3, array5.Length);
			aesGcm.Encrypt(array2, plaintext, array4, array5, Encoding.UTF8.GetBytes("Galvaza.AiProviderVault.Encrypted.v1"));
			return JsonSerializer.SerializeToUtf8Bytes(new EncryptedExportEnvelope
			{
				Format = "Galvaza.AiProviderVault.Encrypted.v1",
				Iterations = 600000,
				Salt = Convert.ToBase64String(array),
				Nonce = Convert.ToBase64String(array2),
				Tag = Convert.ToBase64String(array5),
				Ciphertext = Convert.ToBase64String(array4)
			}, JsonOptions);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array3);
			CryptographicOperations.ZeroMemory(array4);
			CryptographicOperations.ZeroMemory(array5);
		}
	}

	private static byte[] DecryptExport(ReadOnlySpan<byte> input, string? password)
	{
		if (string.IsNullOrEmpty(password))
		{
			throw new InvalidDataException("This export is encrypted; provide its password to import it.");
		}
		ValidatePassword(password);
		EncryptedExportEnvelope encryptedExportEnvelope = JsonSerializer.Deserialize<EncryptedExportEnvelope>(input) ?? throw new InvalidDataException("The encrypted provider export is invalid.");
		if (!string.Equals(encryptedExportEnvelope.Format, "Galvaza.AiProviderVault.Encrypted.v1", StringComparison.Ordinal) || encryptedExportEnvelope.Iterations < 100000 || encryptedExportEnvelope.Iterations > 2000000)
		{
			throw new InvalidDataException("The encrypted provider export has unsupported encryption settings.");
		}
		byte[] array = Convert.FromBase64String(encryptedExportEnvelope.Salt);
		byte[] array2 = Convert.FromBase64String(encryptedExportEnvelope.Nonce);
		byte[] array3 = Convert.FromBase64String(encryptedExportEnvelope.Tag);
		byte[] array4 = Convert.FromBase64String(encryptedExportEnvelope.Ciphertext);
		byte[] array5 = Rfc2898DeriveBytes.Pbkdf2(password, array, encryptedExportEnvelope.Iterations, HashAlgorithmName.SHA256, 32);
		byte[] array6 = new byte[array4.Length];
		try
		{
			using AesGcm aesGcm = new AesGcm(array5, array3.Length);
			aesGcm.Decrypt(array2, array4, array3, array6, Encoding.UTF8.GetBytes("Galvaza.AiProviderVault.Encrypted.v1"));
			return array6;
		}
		catch
		{
			CryptographicOperations.ZeroMemory(array6);
			throw;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(array5);
			CryptographicOperations.ZeroMemory(array4);
			CryptographicOperations.ZeroMemory(array3);
		}
	}

	private static bool IsEncryptedExport(ReadOnlySpan<byte> input)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(input.ToArray());
		return (jsonDocument.RootElement.TryGetProperty("Format", out var value) || jsonDocument.RootElement.TryGetProperty("format", out value)) && string.Equals(value.GetString(), "Galvaza.AiProviderVault.Encrypted.v1", StringComparison.Ordinal);
	}

	private static void ValidatePassword(string password)
	{
		if (password.Length < 8)
		{
			throw new ArgumentException("Export passwords must contain at least eight characters.", "password");
		}
	}

	private static void ClearSecrets(AiProviderVaultDocument document)
	{
		foreach (AiProviderVaultKey key in document.Keys)
		{
			key.Value = string.Empty;
		}
	}
}
