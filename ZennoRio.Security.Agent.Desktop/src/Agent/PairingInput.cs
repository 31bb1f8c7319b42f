/*
 * Records holding what is entered to link this agent to a company, with ToString overridden on the
 * input so printing it never shows its fields.
 */
namespace ZennoRio.Security.Agent;
public sealed record CompanyAssociationInput(
    string CompanyCode,
    string LocationName,
    bool CreateNew,
    bool ConfirmSimilar,
    string? SelectedPlan=null,
    string? SetupCode=null,
    AgentCompanyDetails? Company=null,
    bool ReadOnly=false)
{
    // Keep setup secrets out of accidental console/log output.
    public override string ToString()=>"ZennoRio company association input";
}
/// <summary>
/// Keeps the record's default ToString, which prints every property.
/// </summary>
public sealed record AgentCompanyDetails(
    string CompanyName,
    string TaxId,
    string City,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    string Country);
