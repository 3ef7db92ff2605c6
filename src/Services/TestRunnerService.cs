using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Platform.DocumentImages.App.IntegrationTests.Viewer.Models;
using Platform.DocumentImages.App.IntegrationTests.Viewer.ViewModels;
using Platform.DocumentImages.VertexAi.Common;
using Platform.DocumentImages.VertexAi.ProcessPrompt;
using Google.Cloud.AIPlatform.V1;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

// Simple result class
public class TestRunResult
{
    /// <summary>
    /// On success, ErrorMessage holds "Test passed.". ActualOutput is the reply after fence
    /// stripping, or null when nothing usable came back.
    /// </summary>
    public bool IsSuccess { get; }
    public string? ErrorMessage { get; }
    public string? ActualOutput { get; }

    public TestRunResult(bool isSuccess, string? errorMessage = null, string? actualOutput = null)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
        ActualOutput = actualOutput;
    }
}

/// <summary>
/// Runs one test case against one stage through MediatR and compares the reply with each expected
/// output. A match with any one of them passes.
/// </summary>
public class TestRunnerService : ITestRunnerService
{
    private readonly IMediator _mediator;

    public TestRunnerService(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<TestRunResult> RunTestAsync(
        TestCaseViewModel testCaseVm, 
        StageViewModel stageVm,
        TestFileModel testFileModel,
        PromptType promptType)
    {
        // An empty or missing expected list fails before the model is called.
        if (testCaseVm.InputImageUrl == null || testCaseVm.ExpectedOutputs == null || !testCaseVm.ExpectedOutputs.Any())
        {
            return new TestRunResult(false, "Missing Input Image URL or Expected Outputs in Test Case.");
        }

        if (stageVm.SystemInstruction == null || stageVm.Prompt == null)
        {
            return new TestRunResult(false, "Missing System Instruction or Prompt in Stage.");
        }
        
        if (stageVm?.Model == null) 
        {
             return new TestRunResult(false, "Missing Model name in Stage definition.");
        }

        try
        {
            // Convert string OutputSchema from ViewModel to OpenApiSchema object for PromptConfiguration
            OpenApiSchema? schemaObject = stageVm.OutputSchema == null ? null : JsonConvert.DeserializeObject<OpenApiSchema>(stageVm.OutputSchema);

            // Prepare PromptConfiguration and Command
            var promptConfig = new PromptConfiguration
            {
                SystemInstruction = stageVm.SystemInstruction,
                Prompt = stageVm.Prompt, 
                Temperature = stageVm.Temperature, // Use Temperature from StageViewModel
                OutputSchema = schemaObject, // Pass the deserialized schema object
                Model = stageVm.Model 
            };

            // Each run gets a fresh LocalityId. Image bytes are null, so the handler works from the
            // URL.
            var command = new Command(
                Guid.NewGuid(), // LocalityId - a generated Guid
                null, // ImageContent - Using URL instead
                testCaseVm.InputImageUrl, // Pass the URL
                promptConfig, // Pass the configuration bundle
                promptType
            );

            // Execute via MediatR
            var promptResult = await _mediator.Send(command);

            // On failure, the handler's Content is used as the error text when present.
            if (!promptResult.IsSuccess || string.IsNullOrWhiteSpace(promptResult.Content))
            {
                // Return the error message from the Vertex AI handler directly if available
                return new TestRunResult(false, promptResult.Content ?? "Vertex AI returned empty content or unspecified error.", promptResult.Content);
            }

            // Compare Output
            var actualOutputJson = promptResult.Content;
            
            // Try to extract JSON from markdown code block if present
            var extractedJsonString = TryExtractJsonFromMarkdown(actualOutputJson ?? string.Empty);
            // Null from extraction means no fence and no JSON shape were found. The raw reply is
            // then parsed as is, and a parse failure is reported below.
            actualOutputJson = extractedJsonString ?? actualOutputJson; // Fallback to original if extraction returns null

            if (string.IsNullOrWhiteSpace(actualOutputJson))
            {
                return new TestRunResult(false, "Vertex AI returned empty or non-JSON content.", null);
            }

            // Parse and normalize JSON for comparison
            try 
            {
                // The actual reply is parsed and normalized once and reused for every expected
                // candidate.
                var actualToken = JToken.Parse(actualOutputJson);
                NormalizeNumbersInJToken(actualToken); // Call normalization

                // Only the first failure message is kept. Later candidates never overwrite it.
                bool testPassed = false;
                string? firstReportedError = null; // To store the first comparison error for reporting
                JToken? firstExpectedTokenForReporting = null; // Store the first valid expected token for reporting

                foreach (var expectedOutput in testCaseVm.ExpectedOutputs)
                {
                    // Blank entries are skipped and count as neither pass nor fail.
                    if (string.IsNullOrWhiteSpace(expectedOutput))
                        continue;
                    
                    var singleResult = false;
                    try
                    {
                        var expectedToken = JToken.Parse(expectedOutput);
                        if (firstExpectedTokenForReporting == null) 
                        {
                            firstExpectedTokenForReporting = expectedToken.DeepClone(); // Clone before normalizing for reporting
                        }
                        NormalizeNumbersInJToken(expectedToken); // Call normalization
                        // Validation compares only isValid. Every other prompt type uses the
                        // extraction field rules.
                        if (promptType == PromptType.Validation)
                        {
                            singleResult = CompareValidationFields(expectedToken, actualToken);
                            if (!singleResult && firstReportedError == null) 
                            {
                                firstReportedError = "Validation failed (isValid mismatch).";
                            }
                        }
                        else
                        {
                            var comparisonErrors = CompareKeyExtractionFields(expectedToken, actualToken);
                            singleResult = comparisonErrors.Count == 0;
                            if (!singleResult && firstReportedError == null) 
                            {
                                firstReportedError = $"Extraction mismatch: {string.Join("; ", comparisonErrors)}";
                            }
                        }

                        if (singleResult)
                        {
                            testPassed = true; 
                            // The first match wins, and remaining expected outputs are not parsed.
                            break; 
                        }
                    }
                    catch (JsonException) 
                    {
                        // An unparsable expected output does not stop the loop, so a later entry
                        // can still pass.
                        if (firstReportedError == null) firstReportedError = "Failed to parse one of the expected outputs.";
                    }
                }

                if (testPassed)
                {
                    return new TestRunResult(true, "Test passed.", actualOutputJson);
                }
                else
                {
                    // If no specific error was captured from comparison attempts, use a generic one.
                    if (firstReportedError == null)
                    {
                        firstReportedError = "No matching expected output found, and no specific comparison failure details available.";
                    }
                    // The expected text shown is the first parsable candidate. The error text may
                    // come from a different candidate.
                    var expectedForReporting = firstExpectedTokenForReporting?.ToString(Formatting.Indented) ?? "(Could not parse/find any valid expected output)";
                    return new TestRunResult(false, 
                        $"Output mismatch. {firstReportedError}\n\nFirst Expected (normalized):\n{expectedForReporting}\n\nActual (normalized):\n{actualToken.ToString(Formatting.Indented)}", 
                        actualOutputJson);
                }
            }
            catch (JsonException jsonEx)
            {
                 // Fallback or specific error if actual JSON parsing fails
                return new TestRunResult(false, $"Failed to parse actual Vertex AI output as JSON: {jsonEx.Message}", actualOutputJson);
            }
        }
        catch (Exception ex)
        {
            // Catch errors during MediatR send or other exceptions
            return new TestRunResult(false, $"Error running test: {ex.Message}", null);
        }
    }

    // Helper method to perform detailed comparison
    private static List<string> CompareKeyExtractionFields(JToken expected, JToken actual)
    {
        // An empty list means a match. Only total, totalModifier, createdAt and the per-item
        // fields below are checked, so extra fields in the reply are ignored. A total missing on
        // both sides counts as equal.
        var errors = new List<string>();

        // --- Compare Root Fields ---

        // 1. Total
        CompareDecimalField(expected, actual, "total", errors);

        // 2. TotalModifier (only if expected exists)
        if (expected["totalModifier"] != null) // Check if expected has totalModifier
        {
            CompareDecimalField(expected, actual, "totalModifier", errors);
        }

        // 3. CreatedAt
        CompareStringField(expected, actual, "createdAt", errors);

        // --- Compare Items --- (compared by index)
        var expectedItems = expected["items"] as JArray;
        // Items are matched by position, so the same items in another order fail. No expected
        // items with an empty or missing actual array is accepted.
        var actualItems = actual["items"] as JArray;

        // Check if expected items array exists, but actual doesn't or vice-versa
        if (expectedItems == null && actualItems != null && actualItems.Count > 0)
        {
            errors.Add("Expected no 'items' array, but found one in actual JSON.");
        }
        else if (expectedItems != null && actualItems == null)
        {
             errors.Add("Expected 'items' array, but it's missing in actual JSON.");
        }
        else if (expectedItems != null && actualItems != null)
        {
            // On a count mismatch no item is compared, so only this one error is reported.
            if (expectedItems.Count != actualItems.Count)
            {
                errors.Add($"Items count mismatch. Expected: {expectedItems.Count}, Actual: {actualItems.Count}");
            }
            else
            {
                for (int i = 0; i < expectedItems.Count; i++)
                {
                    var expectedItem = expectedItems[i];
                    var actualItem = actualItems[i];

                    // Compare item fields
                    CompareDecimalField(expectedItem, actualItem, "total", errors, i);

                    // Compare price/quantity only if expected has them (less strict check)
                    if (expectedItem["price"] != null)
                        CompareDecimalField(expectedItem, actualItem, "price", errors, i);
                    
                    // Item total is always checked. Price, quantity and totalModifier are checked
                    // only when the expected item has them.
                    if (expectedItem["quantity"] != null)
                         CompareDecimalField(expectedItem, actualItem, "quantity", errors, i); // Helper handles 1 vs null

                    // Compare totalModifier only if expected has it
                    if (expectedItem["totalModifier"] != null)
                        CompareDecimalField(expectedItem, actualItem, "totalModifier", errors, i);
                }
            }
        }

        return errors;
    }
    
    // --- Helper to compare decimal fields, handling arrays by summing --- 
    private static void CompareDecimalField(JToken expected, JToken actual, string fieldName, List<string> errors, int? itemIndex = null)
    {
        // A number compares by value. An array compares by the sum of its numeric entries, so [10,
        // 2.5, "x"] gives 12.5. Strings count as null, so "12.5" does not match 12.5. An array
        // with no numbers gives null.
        decimal? expectedValue = null;
        var expectedIsArray = false;
        var expectedToken = expected[fieldName];
        if (expectedToken != null)
        {
            if (expectedToken.Type == JTokenType.Float || expectedToken.Type == JTokenType.Integer)
            {
                expectedValue = expectedToken.Value<decimal?>();
            }
            else if (expectedToken.Type == JTokenType.Array)
            {
                expectedIsArray = true;
                try { // Try summing the array
                    decimal sum = 0;
                    bool foundNumeric = false;
                    foreach (var item in (JArray)expectedToken)
                    {
                         if (item.Type == JTokenType.Float || item.Type == JTokenType.Integer)
                         {
                             if (item.Value<decimal?>() != null) // Ensure item is not null before adding
                             {
                                 sum += item.Value<decimal>(); 
                                 foundNumeric = true;
                             }
                         }
                    }
                    expectedValue = foundNumeric ? sum : null; 
                    
                } catch (Exception ex) {
                    errors.Add($"Error parsing decimal array in EXPECTED JSON for field '{fieldName}'{(itemIndex.HasValue ? $" in item {itemIndex.Value}" : "")}: {ex.Message}");
                }
            }
        }

        var actualToken = actual[fieldName];
        decimal? actualValue = null;
        var actualIsArray = false;
        if (actualToken != null)
        {
            if (actualToken.Type == JTokenType.Float || actualToken.Type == JTokenType.Integer)
            {
                actualValue = actualToken.Value<decimal?>();
            }
            else if (actualToken.Type == JTokenType.Array)
            {
                actualIsArray = true;
                try { // Try summing the array
                    decimal sum = 0;
                    bool foundNumeric = false;
                    foreach (var item in (JArray)actualToken)
                    {
                         if (item.Type == JTokenType.Float || item.Type == JTokenType.Integer)
                         {
                             if (item.Value<decimal?>() != null) // Ensure item is not null before adding
                             {
                                 sum += item.Value<decimal>(); 
                                 foundNumeric = true;
                             }
                         }
                    }
                     actualValue = foundNumeric ? sum : null; 

                } catch (Exception ex) {
                     errors.Add($"Error parsing decimal array in actual JSON for field '{fieldName}'{(itemIndex.HasValue ? $" in item {itemIndex.Value}" : "")}: {ex.Message}");
                     actualValue = null; // Ensure it's null on error
                }
            }
        }

        // Treat quantity = 1 as equivalent to null/missing
        if (fieldName == "quantity")
        {
             // Quantity 1 and a missing quantity are equal, so expected 1 matches an absent actual
             // quantity.
             if (expectedValue == 1m) expectedValue = null;
             if (actualValue == 1m) actualValue = null;
        }

        var errorPrefix = itemIndex.HasValue ? $"items[{itemIndex.Value}].{fieldName}" : fieldName;
        // Decimal equality ignores scale, so 2.50 equals 2.5. Null equals only null.
        if (expectedValue != actualValue)
        {
             // Numbers are printed with the invariant culture, so the report uses '.' whatever the
             // locale.
             errors.Add($"{errorPrefix}: Mismatch. Expected: {(expectedValue == null ? "null" : (expectedIsArray ? $"[{expectedValue.Value.ToString(CultureInfo.InvariantCulture)} from array sum]" : expectedValue.Value.ToString(CultureInfo.InvariantCulture)))}, Actual: {(actualValue == null ? "null" : (actualIsArray ? $"[{actualValue.Value.ToString(CultureInfo.InvariantCulture)} from array sum]" : actualValue.Value.ToString(CultureInfo.InvariantCulture)))}{( (fieldName == "quantity") ? " (Note: quantity=1 is treated as null)" : "")}");
        }
    }

    // Helper to compare string fields
    private static void CompareStringField(JToken expected, JToken actual, string fieldName, List<string> errors, int? itemIndex = null) 
    {
         // Absent keys and JSON null both read as null. The comparison is exact and
         // case-sensitive.
         string? expectedValue = expected[fieldName]?.Value<string?>();
         string? actualValue = actual[fieldName]?.Value<string?>();
         var errorPrefix = itemIndex.HasValue ? $"items[{itemIndex.Value}].{fieldName}" : fieldName;

         if (expectedValue != actualValue)
         {
             errors.Add($"{errorPrefix}: Mismatch. Expected: \"{expectedValue ?? "null"}\", Actual: \"{actualValue ?? "null"}\"");
         }
    }

    // Helper method for Validation task comparison
    private static bool CompareValidationFields(JToken? expected, JToken actual)
    {
         // Only isValid is compared. Other fields of a validation reply never affect the result.
         bool? expectedIsValid = expected?["isValid"]?.Value<bool?>();
         bool? actualIsValid = actual?["isValid"]?.Value<bool?>();

         // Return true only if the 'isValid' field exists in expected and matches actual
         if (!expectedIsValid.HasValue) return true; // No validation criteria in expected
         if (!actualIsValid.HasValue) return false; // Expected validation, but actual is missing it
         return expectedIsValid.Value == actualIsValid.Value;
    }

    // --- Helper function to extract JSON from markdown code blocks ---
    private static string? TryExtractJsonFromMarkdown(string rawContent)
    {
        // Tries a ```json fence first, then any ``` fence whose content looks like an object or
        // array, then the trimmed reply itself. Returns null otherwise. The closing fence is the
        // last ``` in the reply, so "Here:\n```json\n{\"a\":1}\n```" gives {"a":1}.
        var content = rawContent.Trim();
        // Try to extract from ```json ... ``` block (allowing for leading/trailing whitespace and optional newlines around JSON)
        var jsonBlockStartMarker = "```json";
        // Case-insensitive, so ```JSON also matches.
        var openingTagIndex = content.IndexOf(jsonBlockStartMarker, StringComparison.OrdinalIgnoreCase);
        var codeBlockEndMarker = "```";
        var closingTagIndex = content.LastIndexOf(codeBlockEndMarker); 

        if (openingTagIndex != -1 && closingTagIndex > openingTagIndex + jsonBlockStartMarker.Length)
        {
            var potentialJsonStart = openingTagIndex + jsonBlockStartMarker.Length;
            // Skips the rest of the opening fence line, so the content starts on the next line.
            var newlineAfterMarker = content.IndexOf('\n', potentialJsonStart);

            if (newlineAfterMarker != -1 && newlineAfterMarker < content.Length - codeBlockEndMarker.Length) // Check if there's a newline after the marker AND there's still more content
            {
                potentialJsonStart = newlineAfterMarker + 1; // Start after the newline
            } else if (newlineAfterMarker == -1 && (content.Length > potentialJsonStart + codeBlockEndMarker.Length)) { 
                // This case means the tag is not followed by a newline, which is less standard but possible
                // No action needed, potentialJsonStart is already after the marker
            } else {
                 // Tag is at the end, or followed by newline and then end of string, or only tag - invalid
                 return null;
            }

            if (closingTagIndex > potentialJsonStart) 
            {
                // The content of a json fence is returned without a shape check. JSON parsing
                // later decides if it is valid.
                return content.Substring(potentialJsonStart, closingTagIndex - potentialJsonStart).Trim();
            }
        }
        
        // If ```json block not found, try generic ``` block
        var genericStartMarker = "```";
        var openingGenericTagIndex = content.IndexOf(genericStartMarker, StringComparison.OrdinalIgnoreCase);

        // Unlike the json fence, content from a generic fence must start and end with matching
        // braces or brackets.
        if (openingGenericTagIndex != -1 && closingTagIndex > openingGenericTagIndex + genericStartMarker.Length)
        {
            var potentialJsonStart = openingGenericTagIndex + genericStartMarker.Length;
            var newlineAfterMarker = content.IndexOf('\n', potentialJsonStart);

            if (newlineAfterMarker != -1 && newlineAfterMarker < content.Length - genericStartMarker.Length)
            {
                potentialJsonStart = newlineAfterMarker + 1;
            } else if (newlineAfterMarker == -1 && (content.Length > potentialJsonStart + genericStartMarker.Length)) {
                 // No action needed if newline is not directly after
            } else {
                 return null; // Invalid if tag is at end or only tag
            }

            if (closingTagIndex > potentialJsonStart) 
            {
                var extractedCandidate = content.Substring(potentialJsonStart, closingTagIndex - potentialJsonStart).Trim();
                if ((extractedCandidate.StartsWith("{") && extractedCandidate.EndsWith("}")) || 
                    (extractedCandidate.StartsWith("[") && extractedCandidate.EndsWith("]")))
                {
                    return extractedCandidate;
                }
            }
        }

        // If no markdown block found or extraction failed, check if the raw string itself is JSON
        if ((content.StartsWith("{") && content.EndsWith("}")) || 
            (content.StartsWith("[") && content.EndsWith("]")))
        {
            // A reply with no fence is accepted only when it starts and ends like an object or
            // array.
            return content; // Return the raw content if it looks like JSON
        }

        return null; // No valid JSON block or raw JSON detected
    }

    // --- Helper function to normalize numbers within a JToken ---
    private static void NormalizeNumbersInJToken(JToken token)
    {
        // Rewrites numeric leaves in place as decimal values. Strings, booleans and nulls are
        // untouched. A number outside decimal range fails TryParse and is kept as it is.
        if (token is JValue value)
        {
            if ((value.Type == JTokenType.Float || value.Type == JTokenType.Integer) && 
                decimal.TryParse(value.ToString(CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var decValue))
            {
                token.Replace(new JValue(decValue));
            }
        }
        else if (token is JObject obj)
        {
            foreach (var property in obj.Properties())
            {
                NormalizeNumbersInJToken(property.Value);
            }
        }
        else if (token is JArray array)
        {
            // ToList takes a snapshot, because Replace changes the array while it is being walked.
            foreach (var item in array.ToList())
            {
                NormalizeNumbersInJToken(item);
            }
        }
    }
}
