// The project's files use these namespaces' types without a using of their own:
// ILogger, ILoggerFactory and LogLevel (Microsoft.Extensions.Logging), and the CAD integration's
// document-embedded data types EmbeddedData<T>, IEmbeddedDataProvider<T>, IEmbeddedDataSerializer<T>,
// IStoredDataObjectsNotification, EmbeddedDataProviderBase<T> (Eltador.Cad.Documents).
global using Microsoft.Extensions.Logging;
global using Eltador.Cad.Documents;
