/*
 * Models the connected headphone: its equaliser presets and which one is current, ANC state and
 * values, settings and firmware version. The constructor builds six presets in a fixed order, Pop,
 * Monitor, Rock, Jazz, Custom and HiFi, each with five nodes. Index 4 is therefore the custom
 * mode, the one CUSTOM_INDEX names and DeviceController updates from replies.
 */
using System;
using System.Collections.Generic;

namespace Zalvito.Data
{
    public class MyDevice
    {
        public const int MAX_EQ_NODE_COUNT = 5;
        /**
     * 保存当前模式index
     */
        public int CurEqIndex { get; set; }
        /// <summary>
        /// Throws if CurEqIndex falls outside EqModeList; the constructor starts it at 1.
        /// </summary>
        public EqMode CurEqMode { get { return EqModeList[CurEqIndex]; } }

        public AncMode CurAncMode { get; set; }

        /// <summary>
        /// Position in this list identifies a preset, because every preset here is created with id
        /// 0.
        /// </summary>
        public List<EqMode> EqModeList;

        /**
       * 保存亮设备限噪值
       */
        public float AncValue { get; set; }

        public float AmpValue { get; set; }

        public SettingsData Settings { get; set; }

        public FirmwareVersionData FirmwareVersion { get; set; }

        public string DeviceKey;
        public Product curProduct;

        public static readonly int CUSTOM_INDEX = 4;
        public const int FIRST_CUSTOM_EQ_MODE_INDEX = 5;
        public const int FIRST_SYSTEM_EQ_MODE_ID = 2;

        public static readonly int[] freqList = { 31, 125, 500, 2000, 8000 };

        public MyDevice()
        {
            // 添加系统预制均衡
            EqModeList = new List<EqMode>();
            // Presets with fewer explicit bands fill the rest with Node(id), which has frequency
            // 0, gain 0 and q 1.
            EqMode eqModePop = new EqMode(0, "EqModePop", EqType.System);
            eqModePop.listNodes.Add(new Node(1, 30, 8, 0.5f));
            eqModePop.listNodes.Add(new Node(2, 500, -8, 0.5f));
            eqModePop.listNodes.Add(new Node(3));
            eqModePop.listNodes.Add(new Node(4));
            eqModePop.listNodes.Add(new Node(5));
            EqModeList.Add(eqModePop);

            EqMode eqModeMonitor = new EqMode(0, "EqModeMonitor", EqType.System);
            for (int i = 1; i <= MAX_EQ_NODE_COUNT; i++)
            {
                eqModeMonitor.listNodes.Add(new Node(i));
            }
            EqModeList.Add(eqModeMonitor);

            EqMode eqModeRock = new EqMode(0, "EqModeRock", EqType.System);
            eqModeRock.listNodes.Add(new Node(1, 55, 8, 0.5f));
            eqModeRock.listNodes.Add(new Node(2, 10000, 8, 0.5f));
            eqModeRock.listNodes.Add(new Node(3));
            eqModeRock.listNodes.Add(new Node(4));
            eqModeRock.listNodes.Add(new Node(5));
            EqModeList.Add(eqModeRock);

            EqMode eqModeJazz = new EqMode(0, "EqModejazz", EqType.System);
            eqModeJazz.listNodes.Add(new Node(1, 500, 8, 0.5f));
            eqModeJazz.listNodes.Add(new Node(2));
            eqModeJazz.listNodes.Add(new Node(3));
            eqModeJazz.listNodes.Add(new Node(4));
            eqModeJazz.listNodes.Add(new Node(5));
            EqModeList.Add(eqModeJazz);

            EqMode eqModeCustom = new EqMode(0, "EqModeCustom", EqType.Customize);
            for (int i = 0; i < MAX_EQ_NODE_COUNT; i++)
            {
                // Custom nodes take their frequencies from App.freqList, with gain 0 and
                // CustomPage.DefaultQ, the same values resetCurCustomizeMode restores.
                eqModeCustom.listNodes.Add(new Node(i + 1, (int)App.freqList[i], 0, CustomPage.DefaultQ));
            }
            EqModeList.Add(eqModeCustom);

            {
                EqMode eqMode = new EqMode(0, "EqModeHiFi", EqType.System);
                eqMode.listNodes.Add(new Node(1, 100, -6f, 0.5f));
                eqMode.listNodes.Add(new Node(2, 5000, 4f, 0.5f));
                eqMode.listNodes.Add(new Node(3));
                eqMode.listNodes.Add(new Node(4));
                eqMode.listNodes.Add(new Node(5));
                EqModeList.Add(eqMode);
            }

            // Starts on Monitor, whose five nodes are all Node(id) defaults.
            CurEqIndex = 1;
            Settings = new SettingsData
            {
                lightSensor = true,
                touch = true,
                alwaysOn = true
            };
        }

        /**
         * 重置当前选择的EQ模式
         */
        public void resetCurCustomizeMode()
        {
            // Resets whichever mode is current, not only the custom one. For an Auditory mode, it
            // then sets the first band to 80 after the reset.
            EqMode curMode = EqModeList[CurEqIndex];
            for (int i = 0; i < MAX_EQ_NODE_COUNT; i++)
            {
                Node node = curMode.listNodes[i];
                ResetCustomizeNode(node, i);
                if (curMode.Type == EqType.Auditory && i == 0)
                {
                    node.freq = 80;
                }
            }
        }

        private void ResetCustomizeNode(Node node, int index)
        {
            // index must be within App.freqList; the only caller passes 0 to 4.
            node.freq = (int)App.freqList[index];
            node.gain = 0;
            node.q = CustomPage.DefaultQ;
        }
    }
}
