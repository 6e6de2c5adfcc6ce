/*
 * Extends the online standalone provider with replacing a source package by a target, both
 * identified by Guids.
 */
using Eltador.WebStandalone.Dto;
using System;
using System.Threading.Tasks;

namespace Eltador.ViewModels.WebStandalone
{
    public interface IAccountWebStandaloneProvider : IOnlineWebStandaloneProvider
    {
        Task<PackageDetails> ReplaceAsync(Guid sourceId, Guid targetId);
    }
}
