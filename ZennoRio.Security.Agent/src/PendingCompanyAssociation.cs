/*
 * Carries one pending company association: its key name and input, two approval flags that default
 * to false, and a receipt that defaults to null.
 */
using System.Reflection;

namespace ZennoRio.Security.Agent;

[Obfuscation(Exclude = true)]
internal sealed record PendingCompanyAssociation
(
    string                   KeyName,
    CompanyAssociationInput  Input,
    bool                     RequestConfirmed    = false,
    bool                     OperatorAuthorized  = false,
    CompanyAssociationResult? Receipt            = null
);
