namespace Cyravo.CymeVo
{
    public interface INgcEventsTalker
    {
        /// <summary>
        /// Each answers an AvisPostal's XML. A null or empty eventType in Desabonne unsubscribes
        /// from every type.
        /// </summary>
        string Abonne(INgcEventsListener listener, string eventType);
        string Abonne(string listenerURL, string eventType, bool mustDeliver);
        string Desabonne(INgcEventsListener listener, string eventType);
        string Desabonne(string listenerUrl, string eventType);
    }
}
