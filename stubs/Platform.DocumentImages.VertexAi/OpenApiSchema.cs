// Stand-in for Google.Cloud.AIPlatform.V1.OpenApiSchema, whose package is not served here. The viewer
// only deserializes a stage's schema into it and passes it on, so it carries no members.
namespace Google.Cloud.AIPlatform.V1;

public class OpenApiSchema;
