using SceneSet;

/* what the BLE service hands on with each panel notification */
public static class BLEComms
{
    public class SelectedPanelAndCharacteristicValue
    {
        public PelredexPanel selectedPanel;
        public byte[] characteristicValue;
    }
}
