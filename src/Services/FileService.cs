using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

/// <summary>
/// Reads and writes test files as indented JSON. A stage's outputSchema that is stored as an object
/// is turned into text on load.
/// </summary>
public class FileService : IFileService
{
    /// <summary>
    /// Null properties are left out when writing. SaveTestFileAsync puts outputSchema back as an
    /// explicit null.
    /// </summary>
    private readonly JsonSerializerSettings _serializerSettings = new()
    {
        Formatting = Formatting.Indented,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore // Don't include null properties
    };
    
    public async Task<TestFileModel?> LoadTestFileAsync(string filePath)
    {
        // A missing file gives null, not an exception, so callers must handle both outcomes.
        if (!File.Exists(filePath))
            return null;
            
        var json = await File.ReadAllTextAsync(filePath);
        
        try
        {
            // Parse the JSON and specifically handle the outputSchema property
            var jsonObject = JObject.Parse(json);
            // Explicitly check if the loaded object is a JObject
            if (jsonObject["stages"] is JObject stagesObject)
            {
                // Each stage object's outputSchema is replaced with its indented text before
                // binding. A schema already stored as a string is left as it is.
                foreach (var stage in stagesObject.Properties())
                {
                    if (stage.Value is JObject stageProperties && 
                        stageProperties.TryGetValue("outputSchema", out var outputSchema) && 
                        outputSchema.Type == JTokenType.Object)
                    {
                        stageProperties["outputSchema"] = outputSchema.ToString(Formatting.Indented);
                    }
                }
            }
            
            // The same settings as saving, so loading and saving treat nulls alike.
            var model = jsonObject.ToObject<TestFileModel>(JsonSerializer.CreateDefault(_serializerSettings)); // Use settings
            
            if (model != null)
                model.FilePath = filePath;
                
            return model;
        }
        catch (JsonReaderException jsonEx)
        {
            Console.WriteLine($"JSON parsing error: {jsonEx.Message}");
            // Malformed JSON comes out as a FormatException that names the path. Other errors are
            // logged and rethrown unchanged.
            throw new FormatException($"Failed to parse JSON file: {filePath}. Error: {jsonEx.Message}", jsonEx);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading test file: {ex.Message}");
            throw;
        }
    }

    public async Task SaveTestFileAsync(TestFileModel model, string filePath)
    {
        try
        {
            // Serialize the model to a JObject using settings
            var jsonObject = JObject.FromObject(model, JsonSerializer.CreateDefault(_serializerSettings));

            // Access the Stages and underlying JObject
            var stagesModel = model.Stages;
            var stagesJObject = jsonObject["stages"] as JObject;

            // Check if models and JObject exist before proceeding
            if (stagesModel != null && stagesJObject != null)
            {
                // Create a dictionary to map stage keys to their StageModel instances
                var stageModels = new Dictionary<string, StageModel?>();
                // Only the "validation" and "extraction" keys with a non-null model are mapped.
                // Any other key under "stages" is written untouched.
                if (stagesModel.Validation != null) stageModels.Add("validation", stagesModel.Validation);
                if (stagesModel.Extraction != null) stageModels.Add("extraction", stagesModel.Extraction);
                
                // Iterate through properties under JObject stages
                foreach (var stageProp in stagesJObject.Properties())
                {
                    var stageKey = stageProp.Name;
                    if (stagesJObject.TryGetValue(stageKey, out var stageToken) && 
                        stageToken is JObject stageObject &&
                        stageModels.TryGetValue(stageKey, out var correspondingModel))
                    {
                         // Only set to null if the corresponding model exists but its OutputSchema is null
                         if (correspondingModel?.OutputSchema == null)
                        {
                            // Keeps the "outputSchema" key in the file with a null value instead
                            // of dropping it.
                            stageObject["outputSchema"] = JValue.CreateNull();
                        }
                    }
                }
            }

            // Serialize the final JObject to string
            var filteredJson = jsonObject.ToString(Formatting.Indented);
            
            // The whole file is overwritten. FilePath changes only after the write succeeds, so a
            // failed Save As keeps the old path.
            await File.WriteAllTextAsync(filePath, filteredJson);
            model.FilePath = filePath; // Ensure filePath is updated if it was a 'Save As'
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving test file: {ex.Message}");
            throw;
        }
    }
}
