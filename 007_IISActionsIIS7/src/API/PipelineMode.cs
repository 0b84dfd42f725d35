/*
 * Names the Integrated and Classic pipeline modes for the IIS API.
 */
namespace IIS.Actions.IIS7.API
{
    internal enum PipelineMode 
    { 
        Integrated, 
        Classic 
    } 
}
