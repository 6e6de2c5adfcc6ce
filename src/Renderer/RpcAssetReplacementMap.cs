/*
 * Maps replacement model names to asset identifiers. RpcParser.Get looks up a replacement's final
 * Name here, after any random pick from a category, and copies the matching Guid onto the returned
 * RpcReplacement's Identifier. Names without an entry keep Guid.Empty. The table is built once, on
 * first access to the class, and the shown code only reads it afterwards.
 */
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Static so one table serves the whole process. Its field initializer runs in the type
/// initializer, so a malformed Guid.Parse string or a repeated key would throw there. That surfaces
/// as a TypeInitializationException on first access and again on every later access to the class,
/// not at the faulty entry.
/// </summary>
public static class RpcAssetReplacementMap
{
    /// <summary>
    /// Keys compare with InvariantCultureIgnoreCase, so a model name written "Tree_01_A" finds the
    /// "tree_01_a" entry, and a new key that differs from an existing one only in case counts as a
    /// repeat. Values need not be unique: "tree_4" and "tree_04_c" share one Guid, as do "cman0212"
    /// and "wyoungmanfree", so mapping a Guid back to a name is ambiguous. Numeric keys such as "1"
    /// or "20" are plain strings and only match a Name of exactly those characters.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Guid> AssetReplacementIdByRpcName =
        new Dictionary<string, Guid>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "alnus", Guid.Parse("32c12e18-9f0e-4576-b366-9799c59e0345") },
            { "fraxinus", Guid.Parse("460bf478-6578-4ac9-8d41-92372b7a3cb7") },
            { "fraxinus_2", Guid.Parse("fba06cb5-c755-4c1f-9e04-c8a78dfbbe47") },
            { "balm", Guid.Parse("72a57742-b33d-416b-806e-9ab2fbae63ee") },
            { "balmbush", Guid.Parse("42c5d65b-22f5-46ce-91d1-55bcf3f2a2d0") },
            { "birch_hi", Guid.Parse("d506186a-1678-4525-b3e8-2d35f42693bf") },
            { "childboy", Guid.Parse("a399e339-0635-4e37-9353-eb4e0e031f60") },
            { "bush_1", Guid.Parse("b84ceef9-96ea-40fe-a841-b7715f9db732") },
            { "bush_01", Guid.Parse("47114c10-cfaf-4247-88b9-c2fb88477465") },
            { "bush_2", Guid.Parse("a1c6cedd-5348-4db3-ae56-c5b4e6566552") },
            { "bush_02", Guid.Parse("23139ce0-a45a-4d9c-90f7-b586b0df598c") },
            { "oldbush", Guid.Parse("03f5a454-b7df-4e56-9240-51cbac676a0d") },
            { "wbusinesshipster", Guid.Parse("4b6c88f9-33c5-41fc-bcf3-1242fbfda1d1") },
            { "bbusinessman", Guid.Parse("924136ef-7488-45e0-a131-02ac4b251a26") },
            { "wbusinessman", Guid.Parse("6cb2d909-d0b9-4733-9176-aeffb8aac7c9") },
            { "bman0204", Guid.Parse("634e944f-416f-405f-9672-fbf456ef189c") },
            { "woman", Guid.Parse("4aaa5d2c-5136-41f7-a742-89255b1b803b") },
            { "ulmus", Guid.Parse("9ecf44ec-42e3-47d2-a378-867bf9d7b212") },
            { "ulmus_2", Guid.Parse("cd3cc706-880c-4707-b40b-c14d8c079c90") },
            { "quercur_robur", Guid.Parse("55c7c2ad-b2cb-45dc-99cb-60a6842faa94") },
            { "fern_01", Guid.Parse("3c0671f1-462f-441f-af57-2334540346f2") },
            { "fern_02", Guid.Parse("ca3fb51f-7cfd-4e9f-8287-cedadb532316") },
            { "ficus_1", Guid.Parse("d428bad0-e0d7-4874-9719-9260bd52d38f") },
            { "ficus_2", Guid.Parse("56c518d6-5741-42ed-8b0e-836146bc5843") },
            { "ulmus_campestris", Guid.Parse("d5866144-758d-460c-ae23-69a47d06914c") },
            { "flower_01", Guid.Parse("1890220d-6015-48ae-a876-e461f02ddd52") },
            { "flower_02", Guid.Parse("d0221af8-7c1d-4c17-a25d-194dff77df9b") },
            { "giantwood_hi", Guid.Parse("bffd5dce-1280-4db6-b8f0-f6bb03de5abc") },
            { "ginkgo_1", Guid.Parse("28acc7c6-b5e7-439a-ae6d-8c4f1656df74") },
            { "grass_01", Guid.Parse("39ebef53-e01f-4ef0-97ca-a10af4f89a65") },
            { "grass_02", Guid.Parse("e79d72a1-562c-4f9e-9887-1ed58b975356") },
            { "grass_03", Guid.Parse("f6d55084-4380-4afd-a402-f5bbb72bfda6") },
            { "20", Guid.Parse("c3448879-2477-4ca9-a13b-c7b58106b1d9") },
            { "lophostemon_1", Guid.Parse("d5d431bd-01c2-47b4-8818-8638a9405356") },
            { "cman0212", Guid.Parse("8c491765-3330-4409-a260-5f2f988c2896") },
            { "cman0216", Guid.Parse("3bcdd7ce-846a-4854-b713-cd2921310f74") },
            { "cman0217", Guid.Parse("6b3c53ff-6c59-47ea-a2ac-27d2cf04c2ec") },
            { "cman0219", Guid.Parse("fde0dd20-bc92-41a5-b022-11748dd14ac6") },
            { "tree_03_c", Guid.Parse("fcdec9ca-d48e-478e-a1b7-4a8e23332b67") },
            { "tree_01_c", Guid.Parse("fad51fce-2cb8-4100-b103-6877c1bd7228") },
            { "acer_platanoides", Guid.Parse("5c8c1efd-06af-4e12-b7af-7262834bc4fc") },
            { "quercus", Guid.Parse("bd4e363c-85bd-4426-a0d6-c040872a7440") },
            { "pagoda", Guid.Parse("9495c146-23bc-4574-a0da-738b932d2e1c") },
            { "1", Guid.Parse("f265bc3a-48f4-4eca-9869-9afb309a0015") },
            { "2", Guid.Parse("e27e7666-64ef-4bd0-8783-0bd0502e2e87") },
            { "5", Guid.Parse("67affb01-b479-418e-8723-e352d56e2d2a") },
            { "7", Guid.Parse("e8ca151f-64a5-4120-a639-2b2b29a10104") },
            { "11", Guid.Parse("afa557a3-be29-421a-b33d-777ceffb48ae") },
            { "13", Guid.Parse("dcd7b76e-93eb-4082-9a69-9ccb30461231") },
            { "15", Guid.Parse("337600a4-5f1b-4d45-b322-0ea3eb2540d9") },
            { "16", Guid.Parse("17307fec-01b8-4eb3-affc-bd8c9e5378ec") },
            { "3", Guid.Parse("9054f8c2-52ea-4de5-bb25-2859695db1d3") },
            { "pinus", Guid.Parse("43d19a9d-9f11-4a69-a6eb-d063c6ff2aee") },
            { "spruce_1", Guid.Parse("7a78a5bd-9322-4ad7-acc2-024f26a3807f") },
            { "spruce_2", Guid.Parse("58a3a44d-67ee-4f08-a4b4-966feee9c4e5") },
            { "spruce_3", Guid.Parse("1efa98b2-8005-4dd0-b87c-371ced98c126") },
            { "spruce_4", Guid.Parse("2798283c-5a0b-4b79-8372-b280e19cca04") },
            { "tilia", Guid.Parse("7b6a5710-5f93-440b-9977-ea2082892b47") },
            { "tree_01_a", Guid.Parse("fd51624a-a2bd-442e-b765-98c3cf7fa5d6") },
            { "tree_01_f", Guid.Parse("009aa91e-e260-4607-ae9b-57c8f57deca3") },
            { "tree_02_a", Guid.Parse("0b651d35-4c3e-4f3b-ac2c-bf6827d63eab") },
            { "tree_02_c", Guid.Parse("f0d814e9-0f4b-46d7-a80c-3c41111c2d45") },
            { "tree_02_f", Guid.Parse("77407c85-f109-4cbb-8047-4912f2a6010f") },
            { "tree_03_a", Guid.Parse("6f59080c-e437-4e69-bb3e-e4b2dd0d9166") },
            { "tree_03_f", Guid.Parse("c9025c5f-11d1-47e4-9dd6-cc032e4de67f") },
            { "tree_4", Guid.Parse("832cb3f1-7fab-4dab-b909-aa0b1e90b27e") },
            { "tree_04_a", Guid.Parse("b2ee84dc-a17f-439c-8696-b0ad3d2f0eb3") },
            { "tree_04_c", Guid.Parse("832cb3f1-7fab-4dab-b909-aa0b1e90b27e") },
            { "tree_04_f", Guid.Parse("a543034a-0561-4c58-b020-aaa9a28974cc") },
            { "tree_05_c", Guid.Parse("8bdcecd3-a910-428d-8241-efae30702667") },
            { "tree_05_a", Guid.Parse("c12bf570-479b-482d-9943-6d17fe14d8dc") },
            { "tree_05_f", Guid.Parse("300eeff0-15fa-4a0a-9824-f85a824488df") },
            { "salix_fragilis", Guid.Parse("e7e269cd-8a21-4dd5-9307-4aea04cc776c") },
            { "cwom0206", Guid.Parse("a08c5af6-d1b2-456b-b65d-f10de4c574c0") },
            { "cwom0211", Guid.Parse("d968c471-daee-4e09-b2bf-af990ee3e1b9") },
            { "cwom0212", Guid.Parse("67f1815a-c89c-422e-ae61-f2b0f4cead2a") },
            { "cwom0214", Guid.Parse("74fd24e8-0bf7-46e6-8d54-be65bfe872df") },
            { "cwom0219", Guid.Parse("2629eeef-ed1a-45e0-acc6-af0acfb5ffb5") },
            { "yeg", Guid.Parse("4e064d9a-adb5-4cce-8a8b-657020f8bd67") },
            { "yegbush", Guid.Parse("c6641aa6-f25d-4e4a-b8f4-059183b6f3ff") },
            { "youngman", Guid.Parse("4a43873d-2b62-43cc-9f22-7592fecde5a3") },
            { "wyoungmanfree", Guid.Parse("8c491765-3330-4409-a260-5f2f988c2896") },
            { "wyoungmantshirt", Guid.Parse("8d9ad33d-897b-41af-b7ef-93ee675355ce") }
        };
}
