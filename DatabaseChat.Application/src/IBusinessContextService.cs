using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;

namespace DatabaseChat.Application.Interfaces
{
    /// <summary>
    /// Contract for turning workspace connections into business concepts and rendering them as
    /// prompt text. The initial catalog is passed separately to each call, so one concept can be
    /// rendered against different catalogs. Metric definitions are optional and default to null.
    /// </summary>
    public interface IBusinessContextService
    {
        /// <summary>Build a business concept from one or more physical workspace connections.</summary>
        BusinessConcept CreateBusinessConcept(
            string name,
            string description,
            IEnumerable<WorkspaceConnectionModel> workspaces,
            string initialCatalog,
            IEnumerable<BusinessMetricDefinition>? metricDefinitions = null);

        /// <summary>Render a single business concept's metadata as a prompt block.</summary>
        string ToBusinessConceptPrompt(BusinessConcept concept, string initialCatalog);

        /// <summary>
        /// Render the join-level metadata between two business concepts as a prompt block.
        /// </summary>
        string ToBusinessConceptJoinPrompt(
            string leftName, BusinessConcept leftConcept, string leftInitialCatalog,
            string rightName, BusinessConcept rightConcept, string rightInitialCatalog);
    }
}
