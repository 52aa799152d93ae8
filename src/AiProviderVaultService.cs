/*
 * Keeps AI provider definitions, models, API keys and default-model choices in a per-user vault
 * file encrypted with Windows DPAPI, and moves that data in and out through password-protected or
 * plain exports, a legacy settings vault and a provider inventory JSON. Public entry points take
 * the one-slot _gate and then work through ReadDocument and WriteDocument, which assume the gate
 * is already held. Documents coming from callers or files are checked with Validate before they
 * are written. Load turns the stored document into an IAiProviderSettings snapshot; Save is
 * refused, and changes go through SaveDefaults, SaveDocument and the import methods, after which
 * ClearSecrets blanks key values held in memory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Providers.AI.Providers;

namespace Providers.AI;

public sealed class AiProviderVaultService : IAiProviderSettingsStore
{
	/// <summary>
	/// Shape of the legacy vault's JSON, read by ImportFacePageVault with case-insensitive property
	/// names: three single keys plus per-provider maps of named keys, selected key names and
	/// default model ids.
	/// </summary>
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

		/// <summary>
		/// Blanks the three single keys and every named key value but keeps the names; selected key
		/// names and model maps are left as they are.
		/// </summary>
		public void ClearSecrets()
		{
			OpenAiApiKey = string.Empty;
			GeminiApiKey = string.Empty;
			GroqApiKey = string.Empty;
			foreach (Dictionary<string, string> providerKeys in ProviderApiKeys.Values)
			{
				// Names are copied to an array first so the loop does not enumerate the same
				// dictionary it writes to.
				string[] names = providerKeys.Keys.ToArray();
				foreach (string name in names)
				{
					providerKeys[name] = string.Empty;
				}
			}
		}
	}

	/// <summary>
	/// Settings object returned by Load; CreateSettings fills it with new dictionaries copied from
	/// the vault document, so changing it does not change the stored vault.
	/// </summary>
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

	/// <summary>
	/// JSON layout of a password-protected export: the format marker, the PBKDF2 iteration count,
	/// and the base64 salt, nonce, GCM tag and ciphertext.
	/// </summary>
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

	/// <summary>
	/// Iteration count written into new exports; DecryptExport accepts any stored count from 100000
	/// to 2000000, and this value lies inside that range.
	/// </summary>
	private const int Pbkdf2Iterations = 600000;

	/// <summary>
	/// Serves both as the envelope's Format value that IsEncryptedExport looks for and as the
	/// AES-GCM associated data, so it is authenticated with the ciphertext and decryption fails if
	/// a different marker was used when encrypting.
	/// </summary>
	private const string EncryptedExportMarker = "Galvaza.AiProviderVault.Encrypted.v1";

	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = true
	};

	/// <summary>
	/// Fixed 32-byte SHA-256 value passed as DPAPI entropy on every protect and unprotect of the
	/// vault file; data protected with other entropy, such as the legacy vault read with null
	/// entropy, cannot be opened with it.
	/// </summary>
	private static readonly byte[] DpapiEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("Galvaza.Providers.AiProviderVault.v1"));

	private readonly string _vaultPath;

	/// <summary>
	/// One-slot semaphore that serializes vault reads and writes within this instance; it is not
	/// reentrant, so code holding it must not call LoadDocument, SaveDocument or Import.
	/// </summary>
	private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

	public string VaultPath => _vaultPath;

	/// <summary>
	/// Builds the vault path from the given directory (or the AppData folder when null) and the
	/// current user name, with invalid file-name characters replaced by underscores; for example, a
	/// user name "a/b" gives "providers-a_b.vault". The directory itself is created only when the
	/// vault is first written.
	/// </summary>
	public AiProviderVaultService(string? storageDirectory = null)
	{
		string path = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galvaza", "Providers");
		string safeUserName = string.Concat(Environment.UserName.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
		_vaultPath = Path.Combine(path, "providers-" + safeUserName + ".vault");
	}

	/// <summary>
	/// Returns a freshly deserialized document under the gate; if no vault exists yet, ReadDocument
	/// creates and writes the initial one first, so this call can write to disk.
	/// </summary>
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

	/// <summary>
	/// Each call reads the vault again and returns a new snapshot, so later key changes are seen
	/// only by the next Load.
	/// </summary>
	public IAiProviderSettings Load()
	{
		return CreateSettings(LoadDocument());
	}

	/// <summary>
	/// Always throws; settings reach the vault only through SaveDefaults, SaveDocument or an
	/// import.
	/// </summary>
	public void Save(IAiProviderSettings settings)
	{
		throw new NotSupportedException("AI provider settings are read-only in consuming applications. Use the Providers manager to edit them.");
	}

	/// <summary>
	/// Replaces only the four default-provider and default-model maps, leaving providers, models
	/// and keys as stored. Reading and writing happen under one hold of the gate, so no other call
	/// on this instance can write in between.
	/// </summary>
	public void SaveDefaults(IAiProviderSettings settings)
	{
		if (settings == null)
		{
			throw new ArgumentNullException(nameof(settings));
		}
		_gate.Wait();
		try
		{
			AiProviderVaultDocument aiProviderVaultDocument = ReadDocument();
			// Copies are taken so the stored document holds case-insensitive maps that share no
			// instances with the caller's settings.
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

	/// <summary>
	/// Overwrites the whole vault with the given document. Validation runs before the gate is
	/// taken, so an invalid document throws without waiting for other calls.
	/// </summary>
	public void SaveDocument(AiProviderVaultDocument document)
	{
		if (document == null)
		{
			throw new ArgumentNullException(nameof(document));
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

	/// <summary>
	/// Writes the current vault as indented JSON, either plain or wrapped by EncryptExport when a
	/// password is given; a password that is too short throws from ValidatePassword before anything
	/// is written.
	/// </summary>
	public void Export(string filePath, string? password = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
		AiProviderVaultDocument document = LoadDocument();
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
		try
		{
			// The plain branch copies json so that exportBytes is always its own array, and each
			// buffer is zeroed in its own finally block.
			byte[] exportBytes = string.IsNullOrEmpty(password) ? json.ToArray() : EncryptExport(json, password);
			try
			{
				File.WriteAllBytes(Path.GetFullPath(filePath), exportBytes);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(exportBytes);
			}
		}
		finally
		{
			CryptographicOperations.ZeroMemory(json);
			// Blanks key values only in this loaded copy; the vault file is not touched.
			ClearSecrets(document);
		}
	}

	/// <summary>
	/// Reads the legacy DPAPI vault (CurrentUser scope, no entropy), merges its keys, selections
	/// and default models into the current vault, and returns how many non-blank key values were
	/// written, counting overwrites of existing keys. A missing file throws FileNotFoundException,
	/// and a vault protected for another user throws InvalidDataException, both before the current
	/// vault is read.
	/// </summary>
	public int ImportFacePageVault(string? filePath = null)
	{
		string path = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FbPageManager", "vault.dat");
		if (!File.Exists(path))
		{
			throw new FileNotFoundException("The original FacePage vault was not found.", path);
		}
		byte[] protectedBytes = File.ReadAllBytes(path);
		byte[]? json = null;
		LegacyFacePageSettings legacySettings;
		try
		{
			json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
			JsonSerializerOptions legacyOptions = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			};
			// A JSON null root is turned into InvalidDataException here; only a
			// CryptographicException is rewrapped below, so JSON parsing errors pass through
			// unchanged.
			legacySettings = JsonSerializer.Deserialize<LegacyFacePageSettings>(json, legacyOptions) ?? throw new InvalidDataException("The FacePage vault did not contain valid settings.");
		}
		catch (CryptographicException innerException)
		{
			throw new InvalidDataException("The FacePage vault cannot be opened by this Windows user.", innerException);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(protectedBytes);
			if (json != null)
			{
				CryptographicOperations.ZeroMemory(json);
			}
		}
		int importedKeys = 0;
		_gate.Wait();
		try
		{
			AiProviderVaultDocument document = ReadDocument();
			// Named keys are merged first, so each single legacy key is upserted afterwards under
			// its fixed name and becomes selected only if its provider still has no selection.
			// EnsureProvider runs even when all of a provider's keys are blank, so the provider
			// entry is still added.
			foreach (var (rawProviderId, providerKeys) in legacySettings.ProviderApiKeys)
			{
				string providerId = NormalizeProviderId(rawProviderId);
				EnsureProvider(document, providerId);
				foreach (var (name, value) in providerKeys)
				{
					if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
					{
						UpsertKey(document, providerId, name, value);
						importedKeys++;
					}
				}
			}
			ImportLegacyKey(document, "OpenAI", "FacePage OpenAI key", legacySettings.OpenAiApiKey, ref importedKeys);
			ImportLegacyKey(document, "Gemini", "FacePage Gemini key", legacySettings.GeminiApiKey, ref importedKeys);
			ImportLegacyKey(document, "Groq", "FacePage Groq key", legacySettings.GroqApiKey, ref importedKeys);
			// A legacy selection is copied only when a key with that provider and name now exists,
			// and it then overrides any selection set by the upserts above.
			foreach (KeyValuePair<string, string> pair in legacySettings.SelectedProviderApiKeys)
			{
				string providerId = NormalizeProviderId(pair.Key);
				string selectedKey = pair.Value;
				if (document.Keys.Any(key => string.Equals(key.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(key.Name, selectedKey, StringComparison.OrdinalIgnoreCase)))
				{
					document.SelectedKeys[providerId] = selectedKey;
				}
			}
			ImportLegacyModels(document, legacySettings.DefaultTextModels, AiModelCapability.TextGeneration);
			// Vision defaults become models with text generation plus image input; when one model
			// id appears in several maps, ImportLegacyModels combines its capabilities.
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
		// Legacy key values are blanked in memory only after the merged vault has been written
		// from them.
		legacySettings.ClearSecrets();
		// The bundled inventory is imported only after the gate is released, because Import takes
		// the gate itself through LoadDocument and SaveDocument, and the semaphore would block a
		// second acquisition from the same call.
		string inventoryPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AIProviders.json");
		if (File.Exists(inventoryPath))
		{
			Import(inventoryPath);
		}
		return importedKeys;
	}

	/// <summary>
	/// Detects the file's kind by its content: a JSON object with a providers array is merged in as
	/// an inventory, an envelope whose Format equals the export marker is decrypted with the
	/// password, and anything else is treated as plain vault JSON that replaces the whole vault. A
	/// file that is not JSON throws during parsing.
	/// </summary>
	public void Import(string filePath, string? password = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
		byte[] fileBytes = File.ReadAllBytes(Path.GetFullPath(filePath));
		byte[]? json = null;
		try
		{
			if (IsProviderInventory(fileBytes))
			{
				ImportProviderInventory(fileBytes);
				return;
			}
			// Plain vault JSON is deserialized with default options, which match the property
			// names Export writes.
			json = IsEncryptedExport(fileBytes) ? DecryptExport(fileBytes, password) : fileBytes.ToArray();
			AiProviderVaultDocument aiProviderVaultDocument = JsonSerializer.Deserialize<AiProviderVaultDocument>(json) ?? throw new InvalidDataException("The selected file does not contain a provider vault.");
			Validate(aiProviderVaultDocument);
			SaveDocument(aiProviderVaultDocument);
			ClearSecrets(aiProviderVaultDocument);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(fileBytes);
			if (json != null)
			{
				CryptographicOperations.ZeroMemory(json);
			}
		}
	}

	/// <summary>
	/// Must be called with the gate held. A missing vault is replaced by CreateInitialDocument and
	/// written at once, so the file exists after the first read.
	/// </summary>
	private AiProviderVaultDocument ReadDocument()
	{
		if (!File.Exists(_vaultPath))
		{
			AiProviderVaultDocument aiProviderVaultDocument = CreateInitialDocument();
			WriteDocument(aiProviderVaultDocument);
			return aiProviderVaultDocument;
		}
		byte[] protectedBytes = File.ReadAllBytes(_vaultPath);
		byte[]? json = null;
		try
		{
			// A vault written by another Windows user or profile fails here with a
			// CryptographicException, which is rethrown as InvalidDataException.
			json = ProtectedData.Unprotect(protectedBytes, DpapiEntropy, DataProtectionScope.CurrentUser);
			AiProviderVaultDocument aiProviderVaultDocument = JsonSerializer.Deserialize<AiProviderVaultDocument>(json) ?? throw new InvalidDataException("The AI provider vault is empty or invalid.");
			using JsonDocument jsonDocument = JsonDocument.Parse(json);
			JsonElement root = jsonDocument.RootElement;
			// The raw JSON is parsed a second time to find model entries that had no AddedUtc
			// property at all, which the deserialized objects cannot show.
			if (root.TryGetProperty("Models", out var modelsElement) && modelsElement.ValueKind == JsonValueKind.Array)
			{
				DateTimeOffset lastWriteUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(_vaultPath), TimeSpan.Zero);
				JsonElement[] modelElements = modelsElement.EnumerateArray().ToArray();
				// Entries are matched to deserialized models by position; each one missing
				// AddedUtc under either casing is stamped with the vault file's last write time in
				// UTC.
				for (int k = 0; k < Math.Min(modelElements.Length, aiProviderVaultDocument.Models.Count); k++)
				{
					JsonElement modelElement = modelElements[k];
					if (!modelElement.TryGetProperty("AddedUtc", out _) && !modelElement.TryGetProperty("addedUtc", out _))
					{
						aiProviderVaultDocument.Models[k].AddedUtc = lastWriteUtc;
					}
				}
				// Stamped models are written back at once. Writing changes the file's last write
				// time, so without this step a later read would stamp those models with a
				// different time.
				if (modelElements.Any(model => !model.TryGetProperty("AddedUtc", out var added) && !model.TryGetProperty("addedUtc", out added)))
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
			CryptographicOperations.ZeroMemory(protectedBytes);
			if (json != null)
			{
				CryptographicOperations.ZeroMemory(json);
			}
		}
	}

	/// <summary>
	/// Serializes to indented JSON, protects it with DPAPI CurrentUser and the fixed entropy,
	/// writes it to a .tmp file and then moves that file over the vault, so a failure while writing
	/// leaves the previous vault file in place. The finally block zeroes both buffers and deletes
	/// any leftover .tmp file.
	/// </summary>
	private void WriteDocument(AiProviderVaultDocument document)
	{
		string? directoryName = Path.GetDirectoryName(_vaultPath);
		if (directoryName == null)
		{
			throw new InvalidOperationException("The provider vault path has no parent directory.");
		}
		Directory.CreateDirectory(directoryName);
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
		byte[]? protectedBytes = null;
		string temporaryPath = _vaultPath + ".tmp";
		try
		{
			protectedBytes = ProtectedData.Protect(json, DpapiEntropy, DataProtectionScope.CurrentUser);
			File.WriteAllBytes(temporaryPath, protectedBytes);
			File.Move(temporaryPath, _vaultPath, overwrite: true);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(json);
			if (protectedBytes != null)
			{
				CryptographicOperations.ZeroMemory(protectedBytes);
			}
			if (File.Exists(temporaryPath))
			{
				File.Delete(temporaryPath);
			}
		}
	}

	/// <summary>
	/// Merges a provider inventory: each providers entry with a string name is matched or added,
	/// its endpoint is updated when non-blank, new model ids are added with inferred capabilities,
	/// and its keys are decrypted and upserted. The document is saved only at the end, so an
	/// exception, such as a key in an unexpected form, keeps anything from the inventory from being
	/// saved.
	/// </summary>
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
			string? providerId = ReadString(item, "name");
			if (string.IsNullOrWhiteSpace(providerId))
			{
				continue;
			}
			string endpoint = ReadString(item, "endpointUrl") ?? string.Empty;
			// Provider ids are matched ignoring case; a new provider takes the inventory name as
			// both Id and Name and gets its authentication mode from GetDefaultAuthenticationMode.
			AiProviderVaultProvider? aiProviderVaultProvider = document.Providers.FirstOrDefault(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase));
			if (aiProviderVaultProvider == null)
			{
				aiProviderVaultProvider = new AiProviderVaultProvider
				{
					Id = providerId,
					Name = providerId,
					AuthenticationMode = GetDefaultAuthenticationMode(providerId)
				};
				document.Providers.Add(aiProviderVaultProvider);
			}
			if (!string.IsNullOrWhiteSpace(endpoint))
			{
				aiProviderVaultProvider.Endpoint = endpoint;
			}
			if (item.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement modelElement in models.EnumerateArray())
				{
					// A model entry may be a bare string or an object with an id; ids already
					// present for this provider are skipped, ignoring case, so ["m1", {"id":
					// "M1"}] adds only m1.
					string? modelId = modelElement.ValueKind == JsonValueKind.String ? modelElement.GetString() : ReadString(modelElement, "id");
					if (!string.IsNullOrWhiteSpace(modelId) && !document.Models.Any(model => string.Equals(model.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(model.Id, modelId, StringComparison.OrdinalIgnoreCase)))
					{
						document.Models.Add(new AiProviderVaultModel
						{
							ProviderId = providerId,
							Id = modelId,
							DisplayName = modelId,
							Details = "Imported model ID from the current-user AI provider inventory.",
							Capabilities = InferCapabilities(modelId)
						});
					}
				}
			}
			if (!item.TryGetProperty("keys", out var keys) || keys.ValueKind != JsonValueKind.Array)
			{
				continue;
			}
			foreach (JsonElement keyElement in keys.EnumerateArray())
			{
				string? keyName = ReadString(keyElement, "name");
				string? encryptedValue = ReadString(keyElement, "encryptedValue");
				if (string.IsNullOrWhiteSpace(keyName) || string.IsNullOrWhiteSpace(encryptedValue))
				{
					continue;
				}
				// Key values must be base64 DPAPI CurrentUser data after this prefix and are
				// decrypted without entropy; any other form aborts the whole import. A key whose
				// decrypted text is blank is skipped, and the finally block still zeroes both
				// buffers on that continue.
				string prefix = "dpapi-currentuser:";
				if (!encryptedValue.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException($"The inventory key named '{keyName}' for {providerId} is not encrypted with Windows DPAPI CurrentUser.");
				}
				byte[] protectedBytes = Convert.FromBase64String(encryptedValue.Substring(prefix.Length));
				byte[] keyBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
				try
				{
					string keyValue = Encoding.UTF8.GetString(keyBytes);
					if (string.IsNullOrWhiteSpace(keyValue))
					{
						continue;
					}
					AiProviderVaultKey? aiProviderVaultKey = document.Keys.FirstOrDefault(key => string.Equals(key.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(key.Name, keyName, StringComparison.OrdinalIgnoreCase));
					if (aiProviderVaultKey == null)
					{
						document.Keys.Add(new AiProviderVaultKey
						{
							ProviderId = providerId,
							Name = keyName,
							Value = keyValue
						});
					}
					else
					{
						aiProviderVaultKey.Value = keyValue;
					}
					// As in UpsertKey, the key becomes selected only when the provider has no
					// selected key yet.
					document.SelectedKeys.TryAdd(providerId, keyName);
				}
				finally
				{
					CryptographicOperations.ZeroMemory(protectedBytes);
					CryptographicOperations.ZeroMemory(keyBytes);
				}
			}
		}
		// SaveDocument validates the merged document before writing it; key values are blanked in
		// memory afterwards.
		SaveDocument(document);
		ClearSecrets(document);
	}

	/// <summary>
	/// True only for a JSON object root with a providers array; parsing errors reach the caller.
	/// </summary>
	private static bool IsProviderInventory(ReadOnlySpan<byte> input)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(input.ToArray());
		return jsonDocument.RootElement.ValueKind == JsonValueKind.Object && jsonDocument.RootElement.TryGetProperty("providers", out var value) && value.ValueKind == JsonValueKind.Array;
	}

	/// <summary>
	/// Returns null when the element is not an object, lacks the property or holds a non-string
	/// value, so callers treat all of these cases as absent.
	/// </summary>
	private static string? ReadString(JsonElement element, string property)
	{
		if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return value.GetString();
	}

	/// <summary>
	/// Adds one legacy key under a fixed name, ensuring its provider exists first; blank values are
	/// ignored and not counted.
	/// </summary>
	private static void ImportLegacyKey(AiProviderVaultDocument document, string providerId, string name, string value, ref int importedKeys)
	{
		if (!string.IsNullOrWhiteSpace(value))
		{
			EnsureProvider(document, providerId);
			UpsertKey(document, providerId, name, value);
			importedKeys++;
		}
	}

	/// <summary>
	/// Finds the key by provider and name ignoring case, then either appends it or overwrites its
	/// value; keys are never removed.
	/// </summary>
	private static void UpsertKey(AiProviderVaultDocument document, string providerId, string name, string value)
	{
		AiProviderVaultKey? aiProviderVaultKey = document.Keys.FirstOrDefault(item => string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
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
		// TryAdd keeps an existing selection, so only the first key upserted for a provider
		// without a selection becomes selected.
		document.SelectedKeys.TryAdd(providerId, name);
	}

	/// <summary>
	/// Aliases in the switch are compared after trimming and upper-casing and map onto two fixed
	/// ids; any other id is returned trimmed, so " Foo " becomes "Foo".
	/// </summary>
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

	/// <summary>
	/// Adds a provider entry only if none matches ignoring case; ids that the runtime registry
	/// resolves get its default API and models endpoints, and others get only Id and Name.
	/// </summary>
	private static void EnsureProvider(AiProviderVaultDocument document, string providerId)
	{
		if (document.Providers.Any(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase)))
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

	/// <summary>
	/// For each non-blank model id, creates the model with exactly the given capability or ORs that
	/// capability into an existing one. For example, a model in both the text and vision maps is
	/// created with TextGeneration and then gains ImageInput.
	/// </summary>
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
			AiProviderVaultModel? aiProviderVaultModel = document.Models.FirstOrDefault(item => string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Id, modelId, StringComparison.OrdinalIgnoreCase));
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
				// The model added above is the list's last element, so this sets the new model's
				// capabilities.
				document.Models.Last().Capabilities = capability;
			}
		}
	}

	/// <summary>
	/// Guesses capabilities from substrings of the lower-cased id. The exclusion substrings give
	/// None; otherwise the id gets text generation, plus ImageInput for the vision substrings,
	/// unless an image-generation substring makes the result ImageGeneration alone. For example,
	/// "my-vision-x" gives TextGeneration | ImageInput.
	/// </summary>
	internal static AiModelCapability InferCapabilities(string modelId)
	{
		string normalized = modelId.ToLowerInvariant();
		if (normalized.Contains("embed") || normalized.Contains("rerank") || normalized.Contains("whisper") || normalized.Contains("tts") || normalized.Contains("audio") || normalized.Contains("moderation"))
		{
			return AiModelCapability.None;
		}
		AiModelCapability capability = AiModelCapability.TextGeneration;
		if (normalized.Contains("vision") || normalized.Contains("-vl") || normalized.Contains("llava") || normalized.Contains("4o"))
		{
			capability |= AiModelCapability.ImageInput;
		}
		// This check comes after the vision test and returns instead of combining, so
		// "foo-imagegen-vision" yields only ImageGeneration.
		if (normalized.Contains("imagen") || normalized.Contains("dall-e") || normalized.Contains("imagegen") || normalized.Contains("image-generation"))
		{
			return AiModelCapability.ImageGeneration;
		}
		return capability;
	}

	/// <summary>
	/// Seeds a new vault with one provider per registry definition, using the key's string form as
	/// both Id and Name, along with the definition's default endpoints.
	/// </summary>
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

	/// <summary>
	/// Two provider ids, compared ignoring case, get their own mode text; every other provider gets
	/// the API key mode.
	/// </summary>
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

	/// <summary>
	/// Builds a new snapshot: keys with a blank provider or name are dropped, and the rest are
	/// grouped by provider and then by name ignoring case, with the last duplicate's value winning.
	/// Null default maps become empty ones, and GetSelectedKey then fills the three single-key
	/// properties.
	/// </summary>
	private static IAiProviderSettings CreateSettings(AiProviderVaultDocument document)
	{
		AiProviderSettingsSnapshot aiProviderSettingsSnapshot = new AiProviderSettingsSnapshot
		{
			ProviderApiKeys = document.Keys.Where(key => !string.IsNullOrWhiteSpace(key.ProviderId) && !string.IsNullOrWhiteSpace(key.Name)).GroupBy(key => key.ProviderId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.GroupBy(key => key.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(keys => keys.Key, keys => keys.Last().Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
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

	/// <summary>
	/// Returns the selected key's value for a provider, or the first value its dictionary
	/// enumerates when the selection is missing or names an unknown key, or empty when the provider
	/// has no keys. For example, with keys {a: x, b: y}, selection b gives y.
	/// </summary>
	private static string GetSelectedKey(AiProviderSettingsSnapshot settings, string providerId)
	{
		if (!settings.ProviderApiKeys.TryGetValue(providerId, out var keys))
		{
			return string.Empty;
		}
		string? selectedName = settings.SelectedProviderApiKeys.GetValueOrDefault(providerId);
		if (selectedName != null && keys.TryGetValue(selectedName, out var selectedValue))
		{
			return selectedValue;
		}
		return keys.Values.FirstOrDefault() ?? string.Empty;
	}

	/// <summary>
	/// Rejects schema versions other than 1; providers, models, keys or task defaults missing
	/// identifying fields; and duplicate provider ids, provider/model pairs or provider/key-name
	/// pairs, all compared ignoring case. It throws on the first rule that fails and never changes
	/// the document.
	/// </summary>
	private static void Validate(AiProviderVaultDocument document)
	{
		if (document.SchemaVersion != 1)
		{
			throw new InvalidDataException($"Unsupported provider vault schema version {document.SchemaVersion}.");
		}
		if (document.Providers.Any(provider => string.IsNullOrWhiteSpace(provider.Id) || string.IsNullOrWhiteSpace(provider.Name)))
		{
			throw new InvalidDataException("Every provider must have an ID and a name.");
		}
		if (document.Models.Any(model => string.IsNullOrWhiteSpace(model.ProviderId) || string.IsNullOrWhiteSpace(model.Id)))
		{
			throw new InvalidDataException("Every model must have a provider ID and model ID.");
		}
		if (document.Keys.Any(key => string.IsNullOrWhiteSpace(key.ProviderId) || string.IsNullOrWhiteSpace(key.Name)))
		{
			throw new InvalidDataException("Every key must have a provider ID and a name.");
		}
		if (document.TaskDefaults.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value.ProviderId) || string.IsNullOrWhiteSpace(pair.Value.ModelId)))
		{
			throw new InvalidDataException("Every AI task default must have a usage name, provider ID, and model ID.");
		}
		EnsureUnique(document.Providers.Select(provider => provider.Id), "provider ID");
		// The NUL separator keeps joined pairs distinct: provider "ab" with model "c" and provider
		// "a" with model "bc" would otherwise both become "abc".
		EnsureUnique(document.Models.Select(model => model.ProviderId + "\0" + model.Id), "provider/model ID");
		EnsureUnique(document.Keys.Select(key => key.ProviderId + "\0" + key.Name), "provider/key name");
	}

	/// <summary>
	/// Throws when any two values are equal ignoring case; an empty sequence passes.
	/// </summary>
	private static void EnsureUnique(IEnumerable<string> values, string description)
	{
		if (values.GroupBy(value => value, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
		{
			throw new InvalidDataException("The provider vault contains a duplicate " + description + ".");
		}
	}

	/// <summary>
	/// Derives a 32-byte AES key from the password with PBKDF2-SHA256 over a random 16-byte salt,
	/// encrypts with AES-GCM using a random 12-byte nonce and a 16-byte tag, and returns the
	/// indented JSON envelope. A fresh salt and nonce on each call mean the same vault and password
	/// give a different export every time.
	/// </summary>
	private static byte[] EncryptExport(ReadOnlySpan<byte> plaintext, string password)
	{
		ValidatePassword(password);
		byte[] salt = RandomNumberGenerator.GetBytes(16);
		byte[] nonce = RandomNumberGenerator.GetBytes(12);
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
		byte[] ciphertext = new byte[plaintext.Length];
		byte[] tag = new byte[16];
		try
		{
			using AesGcm aesGcm = new AesGcm(key, tag.Length);
			aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(EncryptedExportMarker));
			return JsonSerializer.SerializeToUtf8Bytes(new EncryptedExportEnvelope
			{
				Format = EncryptedExportMarker,
				Iterations = Pbkdf2Iterations,
				Salt = Convert.ToBase64String(salt),
				Nonce = Convert.ToBase64String(nonce),
				Tag = Convert.ToBase64String(tag),
				Ciphertext = Convert.ToBase64String(ciphertext)
			}, JsonOptions);
		}
		finally
		{
			// The key, ciphertext and tag are zeroed once their base64 copies are in the envelope;
			// Export owns the returned bytes and zeroes them.
			CryptographicOperations.ZeroMemory(key);
			CryptographicOperations.ZeroMemory(ciphertext);
			CryptographicOperations.ZeroMemory(tag);
		}
	}

	/// <summary>
	/// Requires a non-empty password of the minimum length, checks the envelope's marker and that
	/// its iteration count lies between 100000 and 2000000, then re-derives the key from the stored
	/// salt and count and decrypts. A wrong password or an altered field fails the GCM tag check
	/// with a CryptographicException, and the plaintext buffer is zeroed before that exception
	/// leaves.
	/// </summary>
	private static byte[] DecryptExport(ReadOnlySpan<byte> input, string? password)
	{
		if (string.IsNullOrEmpty(password))
		{
			throw new InvalidDataException("This export is encrypted; provide its password to import it.");
		}
		ValidatePassword(password);
		EncryptedExportEnvelope encryptedExportEnvelope = JsonSerializer.Deserialize<EncryptedExportEnvelope>(input) ?? throw new InvalidDataException("The encrypted provider export is invalid.");
		if (!string.Equals(encryptedExportEnvelope.Format, EncryptedExportMarker, StringComparison.Ordinal) || encryptedExportEnvelope.Iterations < 100000 || encryptedExportEnvelope.Iterations > 2000000)
		{
			throw new InvalidDataException("The encrypted provider export has unsupported encryption settings.");
		}
		byte[] salt = Convert.FromBase64String(encryptedExportEnvelope.Salt);
		byte[] nonce = Convert.FromBase64String(encryptedExportEnvelope.Nonce);
		byte[] tag = Convert.FromBase64String(encryptedExportEnvelope.Tag);
		byte[] ciphertext = Convert.FromBase64String(encryptedExportEnvelope.Ciphertext);
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, encryptedExportEnvelope.Iterations, HashAlgorithmName.SHA256, 32);
		byte[] plaintext = new byte[ciphertext.Length];
		try
		{
			using AesGcm aesGcm = new AesGcm(key, tag.Length);
			aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(EncryptedExportMarker));
			// The caller owns the returned plaintext and zeroes it; Import does this in its
			// finally block.
			return plaintext;
		}
		catch
		{
			CryptographicOperations.ZeroMemory(plaintext);
			throw;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(key);
			CryptographicOperations.ZeroMemory(ciphertext);
			CryptographicOperations.ZeroMemory(tag);
		}
	}

	/// <summary>
	/// True when the root has a Format or format property whose string equals the marker exactly.
	/// </summary>
	private static bool IsEncryptedExport(ReadOnlySpan<byte> input)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(input.ToArray());
		return (jsonDocument.RootElement.TryGetProperty("Format", out var value) || jsonDocument.RootElement.TryGetProperty("format", out value)) && string.Equals(value.GetString(), EncryptedExportMarker, StringComparison.Ordinal);
	}

	/// <summary>
	/// Checks only the length; it runs on both export and import, so a password under eight
	/// characters works for neither.
	/// </summary>
	private static void ValidatePassword(string password)
	{
		if (password.Length < MinimumPasswordLength)
		{
			throw new ArgumentException("Export passwords must contain at least eight characters.", nameof(password));
		}
	}

	/// <summary>
	/// Blanks key values in memory after a document has been written or exported; a document
	/// cleared this way must not be saved again, or the vault would lose its keys.
	/// </summary>
	private static void ClearSecrets(AiProviderVaultDocument document)
	{
		foreach (AiProviderVaultKey key in document.Keys)
		{
			key.Value = string.Empty;
		}
	}
}
