/*
 * Key and relative path pair from the ini's fileVariables list.
 */
namespace LanmeVel
{
    class FileVariable
    {
        public string key;
        public string value;
    }
}
