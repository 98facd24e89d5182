namespace PersonalCloud.Server.Services;

// Registered by Program.Security with no member called anywhere, and the repo holds no such job
// (file embeddings, text extraction from documents), so they are declared for the registration only.
public sealed class FileEmbeddingService;

public sealed class FileTextExtractionService;
