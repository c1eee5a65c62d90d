/*
 * Holds the filter options for deficiency queries; CProject.GetFromAPI sets GetAllDeficiencies to
 * load every local deficiency.
 */
namespace PrileLix.Punchlist
{
	public class CDeficiencySearchCriteria
	{
	    public string ProjectNumber = "";
	    public bool GetAllDeficiencies = false;
	    public bool UseProjectSpecificIdentifier = true;
	    public int ProjectID = 0;
	    public bool IncludeUnsynchronizedOnly = false;

	    public CDeficiencySearchCriteria() { }
	}
}
