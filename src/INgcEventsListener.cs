namespace Cyravo.CymeVo
{
    public interface INgcEventsListener
    {
        /// <summary>
        /// Takes an XML event and answers an AvisPostal's XML.
        /// </summary>
        string Poste(string ev);
    }
}
