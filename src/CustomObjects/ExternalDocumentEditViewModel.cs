/*
 * Edit view model for an external document. It adds the document's absolute path as a bindable
 * property, filled in on each Initialize.
 */
using Eltador.Cad.CustomObjects;
using Eltador.License.Services;

namespace Eltador.ViewModels.CustomObjects
{
    public class ExternalDocumentEditViewModel : CustomObjectEditViewModelBase<ExternalDocument>
    {
        private string _externalDocumentFullPath;

        public ExternalDocumentEditViewModel(ICadCustomObjects cadCustomObjects, IDispatcher dispatcher, ILogger logger) 
            : base(cadCustomObjects, dispatcher, logger)
        {
        }

        public string ExternalDocumentFullPath
        {
            get => _externalDocumentFullPath;
            set => SetProperty(ref _externalDocumentFullPath, value);
        }

        public override void Initialize(ExternalDocument customObject, bool canEnterEditTool)
        {
            base.Initialize(customObject, canEnterEditTool);
            // Path.GetFullPath resolves a relative Filepath against the current working directory.
            // It throws on a null or empty path, after base.Initialize has already stored the
            // object.
            ExternalDocumentFullPath = System.IO.Path.GetFullPath(customObject.Filepath);
        }
    }
}
