/*
 * Categories counted from 0, with XNoCategory = -1 meaning no category.
 */
namespace VELRINIX {
  public enum CategoryValue { XNoCategory = -1, 
	                      XOrganizationValue, XSeacraftValue, XAircraftValue };
}
