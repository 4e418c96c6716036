namespace BelriNia.EasyBake.Indirect
{
    // The grass step gate's verification counts (IndirectGrassStepGateVerify): re-uploads inside the areas the gate
    // predicted unchanged, and how many of them really differed. 'differed' must stay 0.
    internal static class EbmGrassStepGate
    {
        internal static int VerifyChecked, VerifyDiffered;

        internal static string Census() =>
            $"step gate {(BelriNiaPlugin.IndirectGrassStepGate == null || BelriNiaPlugin.IndirectGrassStepGate.Value ? "on" : "off")}, verify: {VerifyChecked} predicted re-upload(s) checked, {VerifyDiffered} differed";

        internal static void ClearCounts() => VerifyChecked = VerifyDiffered = 0;
    }
}
