// Replacement for the maker's libraries (base-io area): a namespace that two files import but, as far as can be seen, use nothing from.
// Dev-build placeholder only: src/VisualSettingsViewModel.cs and src/RenderingSettingsViewModel.cs (root copies) import Eltador.LoggingNet;
// their owner is asked to drop the using. Delete this file once no file imports it.
// (No placeholder for Eltador.File: a namespace of that name would capture the simple name File, i.e. System.IO.File, in every Eltador.* file.)
namespace Eltador.LoggingNet { }
