/*
 * Key and value pair from the ini's generalVariables, substituted as %key%.
 */
namespace LanmeVel
{
    class GeneralVariable
    {
        public string key;
        public string value;
    }
}
