/*
 * Plain id and description pair for a material, bound by property name.
 */
namespace LORRERA.Services
{
    using System.Xml.Serialization;
    using Newtonsoft.Json;

    public  class MaterialResponse
	{
        public int id { get; set; }
        public string description { get; set; }
	}
}
