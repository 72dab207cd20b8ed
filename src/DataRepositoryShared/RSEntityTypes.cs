/*
 * Names the kinds of entity the model can be asked for; Host tags each stored item with one, and
 * UserIndex queries by them.
 */
namespace DataRepositoryShared
{
    public enum RSEntityTypes
    {
        RSAdaptation,
        RSAutoEmail,
        RSAutoPrintOut,
        RSFeature,
        RSInfoScreen,
        RSIntegration,
        RSIoTDevice,
        RSMeasurepoint,
        RSModule,
        RSOfficeToolsLog,
        RSOperatorToolsLog,
        RSProducingUnit,
        RSReportView,
        RSSavedReport,
        RSScreen,
        RSStop,
        RSUser
    }
}
