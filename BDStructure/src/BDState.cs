namespace BDStructure
{
	//
	// Result of a BDMenu or BDStructureManager call. FM_OK must stay 0.
	//
	public enum BDState
	{
		FM_OK = 0,
		FM_ERROR,
		FM_ERROR_PATH,
		INPUT_PARAMS_ERROR,
		CAN_NOT_OPEN_FILE,
		CAN_NOT_CREATE_PICTURE,
		CAN_NOT_ADD_STRUCTURE_ELEMENTS
	}
}
