/*
 * Air operation kinds, numbered from Strike (0) through Airlift (12).
 */
namespace VELRINIX {
  public enum AirOperationValue { Strike, DCA, OCA, ASW, ASuW, EA, 
				  AEW, SEAD, CAS, ISR, AAR, CSAR, Airlift };
}
