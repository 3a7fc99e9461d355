namespace SceneSet
{
    /* This class is used to create a JSON serialized object where data can be
     * added and removed to represent the Cypress firmware files - that are 
     * then used to update the Pelredex and store the current version number
     * of the cypress flash file used to update the Pelredex
     */
    class CypressWrapper
    {
        /// <summary>
        /// Both fields default to the string "0" until a version and firmware are set.
        /// </summary>
        public string version = "0";
        public string firmware = "0";
    }
}
