/*
 * Adapts the static business-concept helpers to the IBusinessContextService interface. Each method
 * passes its arguments unchanged to BusinessConceptHelper or BusinessConceptFormatter and returns
 * that result, and the class holds no state of its own.
 */
using System.Collections.Generic;
using DatabaseChat.Application.Interfaces;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Chat;

public sealed class BusinessContextService : IBusinessContextService
{
    public DatabaseChat.DataContracts.Models.BusinessModels.BusinessConcept CreateBusinessConcept(
        string name,
        string description,
        IEnumerable<WorkspaceConnectionModel> workspaces,
        string initialCatalog,
        IEnumerable<DatabaseChat.DataContracts.Models.BusinessModels.BusinessMetricDefinition>? metricDefinitions = null)
    {
        // Only workspaces flagged as selected become sources and fields. Metric definitions are
        // kept only when their name or an alias matches the concept name, ignoring case.
        return Helpers.BusinessConcepts.BusinessConceptHelper.CreateBusinessConcept(
            name, description, workspaces, initialCatalog, metricDefinitions);
    }

    public string ToBusinessConceptPrompt(DatabaseChat.DataContracts.Models.BusinessModels.BusinessConcept concept, string initialCatalog)
    {
        return Helpers.BusinessConcepts.BusinessConceptFormatter.ToBusinessConceptPrompt(concept, initialCatalog);
    }

    public string ToBusinessConceptJoinPrompt(
        string leftName,
        DatabaseChat.DataContracts.Models.BusinessModels.BusinessConcept leftConcept,
        string leftInitialCatalog,
        string rightName,
        DatabaseChat.DataContracts.Models.BusinessModels.BusinessConcept rightConcept,
        string rightInitialCatalog)
    {
        return Helpers.BusinessConcepts.BusinessConceptFormatter.ToBusinessConceptJoinPrompt(
            leftName, leftConcept, leftInitialCatalog, rightName, rightConcept, rightInitialCatalog);
    }
}
