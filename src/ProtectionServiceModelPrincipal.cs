/*
 * Decides model permission by asking the protection service to verify a "Model" signature that
 * carries the model id. Only an Allow result grants access; any other result denies it.
 */
using System;

using Dalledor.Verify;

using Recar2.Models;
using Recar2.Protection;

namespace Recar2
{
    internal sealed class ProtectionServiceModelPrincipal : IModelPrincipal
    {
        private readonly IProtectionService _protectionService;

        public ProtectionServiceModelPrincipal(IProtectionService protectionService)
        {
            Argument.IsNotNull(protectionService, "protectionService");
            _protectionService = protectionService;
        }

        public Boolean HasPermissionFor(ModelDescription modelDescription)
        {
            Argument.IsNotNull(modelDescription, "modelDescription");
            Signature s = new Signature("Model", modelDescription.Id);
            return _protectionService.VerifySignature(s) == SignaturePermission.Allow;
        }
    }
}
