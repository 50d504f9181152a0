/*
 * Declares a parser that writes values from an input string into an existing
 * ConnectionWizardModel.
 */
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Llm_Vector;

public interface IConnectionIntentParser
{
    void ParseIntoModel(string input, ConnectionWizardModel model);
}
