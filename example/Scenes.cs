/*
 * Registers builders for the three scenes the game loads and builds those scenes in code. Each
 * builder creates named objects, adds components and fills in the references that managers, meshes
 * and solutions keep to each other. The engine runs a builder while loading a scene and sends
 * Awake and OnEnable only after it returns, so every reference set here is in place before any
 * component starts. Objects get the names that commands typed to Host use to find them. Small
 * helpers create an object with one component, a panel, a wired slider or toggle, an editing mesh
 * or a prefab template.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using OxOD;

/// <summary>
/// Builds the three scenes the scripts load, wiring every object as the scene files would.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        Engine.RegisterScene("MainPage", BuildMainPage);
        // The lambdas fix the panel count: MultiSolution builds four panels, SingleSolution one.
        Engine.RegisterScene("MultiSolution", () => BuildSolutionPage(4));
        Engine.RegisterScene("SingleSolution", () => BuildSolutionPage(1));
    }

    public static void BuildMainPage()
    {
        MakeCamera();
        // The main page holds only the camera and its manager.
        Add<MainPageManager>("MainPageManager");
    }

    /// <summary>
    /// The solution page with four panels, or with one panel that all four solution fields share.
    /// </summary>
    public static void BuildSolutionPage(int panels)
    {
        MakeCamera();
        GameManager gameManager = Add<GameManager>("GameManager");
        BESOManager besoManager = Add<BESOManager>("BESOManager");
        // gameManager and besoManager reference each other; the reverse link is set below through
        // besoManager.gameManager.
        gameManager.besoManager = besoManager;
        // GameManager keeps each toolbar button as its GameObject, not as the Button component.
        gameManager.RunBtn = Add<Button>("RunBtn").gameObject;
        gameManager.StopBtn = Add<Button>("StopBtn").gameObject;
        gameManager.ResetBtn = Add<Button>("ResetBtn").gameObject;
        gameManager.ScoreBtn = Add<Button>("ScoreBtn").gameObject;
        gameManager.ParasBtn = Add<Button>("ParasBtn").gameObject;
        gameManager.OptionsBtn = Add<Button>("OptionsBtn").gameObject;
        gameManager.SetConditionsBtn = Add<Button>("SetConditionsBtn").gameObject;
        gameManager.DrawBtn = Add<Button>("DrawBtn").gameObject;
        gameManager.IOBtn = Add<Button>("IOBtn").gameObject;
        gameManager.LibraryBtn = Add<Button>("LibraryBtn").gameObject;
        gameManager.InfoBtn = Add<Button>("InfoBtn").gameObject;
        besoManager.gameManager = gameManager;
        besoManager.TexRes = 4;

        // BrushSystem and IOSystem are created before the panels because every Solution is given
        // both.
        BrushSystem brushSystem = Add<BrushSystem>("BrushSystem");
        IOSystem ioSystem = Add<IOSystem>("IOSystem");
        besoManager.brushSystem = brushSystem;

        GameObject mapMesh = Obj("MapMesh");
        mapMesh.AddComponent<MapMesh>();
        mapMesh.AddComponent<MeshRenderer>();
        // 12 by 7.5 world units is 1200 by 750 pixels at the camera's 100 pixels a unit; this
        // full-size map is the one the edit meshes and the preview are given.
        mapMesh.transform.localScale = new Vector3(12, 7.5f, 1);

        // Solution panels
        GameObject maskMesh = Obj("MaskMesh");
        // One MaskMesh object is shared by every panel's VisMesh.
        maskMesh.AddComponent<MaskMesh>();
        maskMesh.AddComponent<MeshFilter>();
        maskMesh.AddComponent<MeshRenderer>();
        string[] letters = { "A", "B", "C", "D" };
        Vector3[] positions = { new Vector3(-4, 2.25f, 0), new Vector3(4, 2.25f, 0), new Vector3(-4, -2.25f, 0), new Vector3(4, -2.25f, 0) };
        Solution[] solutions = new Solution[4];
        for (int i = 0; i < 4; i++)
        {
            // Panels past the count reuse the first solution: with one panel, entries 1 to 3 all
            // hold SolutionA, so every field set from this array below points at the same
            // Solution.
            if (i >= panels)
            {
                solutions[i] = solutions[0];
                continue;
            }
            GameObject panelMap = Obj("MapMesh" + letters[i]);
            panelMap.AddComponent<MapMesh>();
            panelMap.AddComponent<MeshRenderer>();
            // Four panels sit at x ±4 and y ±2.25, scaled 7.6 by 4.2, leaving 0.4 units between
            // columns and 0.3 between rows on the 16 by 9 unit screen; a single panel is centred
            // at full map size.
            panelMap.transform.position = panels == 1 ? new Vector3(0, 0, 0) : positions[i];
            panelMap.transform.localScale = panels == 1 ? new Vector3(12, 7.5f, 1) : new Vector3(7.6f, 4.2f, 1);

            Solution solution = Add<Solution>("Solution" + letters[i]);
            // ID is the panel index, 0 for A up to 3 for D.
            solution.ID = i;
            solution.besoManager = besoManager;
            solution.gameManager = gameManager;
            solution.ioSystem = ioSystem;
            solution.brushSystem = brushSystem;
            solution.mapmeshObj = panelMap;
            solutions[i] = solution;

            GameObject solName = Obj("Name" + letters[i]);
            solName.AddComponent<MeshRenderer>();
            // Each panel's title and info texts are handed to its VisMesh below.
            solName.AddComponent<TextMeshPro>().text = "Solution " + letters[i];
            GameObject solInfo = Obj("Info" + letters[i]);
            solInfo.AddComponent<MeshRenderer>();
            solInfo.AddComponent<TextMeshPro>();

            GameObject visObj = Obj("VisMesh" + letters[i]);
            VisMesh visMesh = visObj.AddComponent<VisMesh>();
            visObj.AddComponent<MeshFilter>();
            visObj.AddComponent<MeshRenderer>();
            // The MeshCollider lets the mouse-over and raycast tests hit this panel's mesh.
            visObj.AddComponent<MeshCollider>();
            visMesh.solutionObject = solution.gameObject;
            visMesh.mapmeshObj = panelMap;
            visMesh.maskMesh = maskMesh;
            visMesh.solName = solName;
            visMesh.solInfo = solInfo;

            GameObject designObj = Obj("DesignMesh" + letters[i]);
            DesignMesh designMesh = designObj.AddComponent<DesignMesh>();
            designObj.AddComponent<MeshFilter>();
            designObj.AddComponent<MeshRenderer>();
            designMesh.solutionObj = solution.gameObject;
            designMesh.mapmeshObj = panelMap;
        }
        besoManager.SolutionA = solutions[0];
        besoManager.SolutionB = solutions[1];
        besoManager.SolutionC = solutions[2];
        besoManager.SolutionD = solutions[3];

        AlgorithmManager algorithmManager = Add<AlgorithmManager>("AlgorithmManager");
        // All four dropdowns are created even when the scene has a single panel.
        algorithmManager.AlgorithmDropdownA = Add<Dropdown>("AlgorithmDropdownA");
        algorithmManager.AlgorithmDropdownB = Add<Dropdown>("AlgorithmDropdownB");
        algorithmManager.AlgorithmDropdownC = Add<Dropdown>("AlgorithmDropdownC");
        algorithmManager.AlgorithmDropdownD = Add<Dropdown>("AlgorithmDropdownD");
        algorithmManager.solutionA = solutions[0];
        algorithmManager.solutionB = solutions[1];
        algorithmManager.solutionC = solutions[2];
        algorithmManager.solutionD = solutions[3];

        Pointer pointer = Add<Pointer>("Pointer");
        pointer.normalTex = new Texture2D(1, 1);
        pointer.voidTex = new Texture2D(1, 1);
        pointer.brushSystem = brushSystem;

        // Prefabs: templates outside the scene
        GameObject fixSupport = MakePrefab("FixSupport", 0);
        // Types 0 to 2 become SupportObj and type 3 a LoadObj; the same four templates go to both
        // BCMesh and DrawMesh.
        GameObject rollerXSupport = MakePrefab("RollerXSupport", 1);
        GameObject rollerYSupport = MakePrefab("RollerYSupport", 2);
        GameObject load = MakePrefab("Load", 3);
        GameObject circlePointer = Obj("CirclePointer");
        GameObject squarePointer = Obj("SquarePointer");
        // The pointer templates carry no components beyond their Transform.
        Engine.MarkPrefab(circlePointer);
        Engine.MarkPrefab(squarePointer);

        // Parameters
        ParametersManager parametersManager = Add<ParametersManager>("ParametersManager");
        GameObject previewMeshPanel = Obj("PreviewMeshPanel");
        // PreviewMesh is a child of its panel, so deactivating the panel also makes it inactive in
        // the hierarchy.
        GameObject previewMesh = Obj("PreviewMesh", previewMeshPanel.transform);
        previewMesh.AddComponent<MeshFilter>();
        previewMesh.AddComponent<MeshRenderer>();
        PreviewMeshManager previewMeshManager = Add<PreviewMeshManager>("PreviewMeshManager");
        previewMeshManager.previewMeshPanel = previewMeshPanel;
        previewMeshManager.previewMeshObj = previewMesh;
        previewMeshManager.gameManager = gameManager;
        previewMeshManager.besoManager = besoManager;
        previewMeshManager.parametersManager = parametersManager;
        previewMeshManager.mapmeshObj = mapMesh;

        parametersManager.besoManager = besoManager;
        parametersManager.gameManager = gameManager;
        parametersManager.brushSystem = brushSystem;
        parametersManager.ParameterPanel = Panel("ParameterPanel");
        parametersManager.PreviewMeshPanel = previewMeshPanel;
        // Each slider's onValueChanged gets the manager method that handles it, so a manager must
        // exist before its sliders are made.
        parametersManager.ResX_Sld = MakeSlider("ResX_Sld", parametersManager.ChangeResolutionX);
        parametersManager.ResY_Sld = MakeSlider("ResY_Sld", parametersManager.ChangeResolutionY);
        parametersManager.Rmin_Sld = MakeSlider("Rmin_Sld", parametersManager.ChangeRmin);
        parametersManager.Vf_Sld = MakeSlider("Vf_Sld", parametersManager.ChangeVf);
        parametersManager.E_Sld = MakeSlider("E_Sld", parametersManager.ChangeE);
        parametersManager.nu_Sld = MakeSlider("nu_Sld", parametersManager.ChangeNU);
        parametersManager.structural_weight_Sld = MakeSlider("structural_weight_Sld", parametersManager.ChangeStructuralWeight);
        parametersManager.scoring_weight_Sld = MakeSlider("scoring_weight_Sld", parametersManager.ChangeScoringWeight);
        parametersManager.drawing_weight_Sld = MakeSlider("drawing_weight_Sld", parametersManager.ChangeDrawingWeight);

        // Options
        OptionsManager optionsManager = Add<OptionsManager>("OptionsManager");
        optionsManager.besoManager = besoManager;
        optionsManager.gameManager = gameManager;
        optionsManager.OptionsPanel = Panel("OptionsPanel");
        optionsManager.Option_Smoothing = MakeToggle("Option_Smoothing", optionsManager.SmoothingToggle);
        optionsManager.Penalty_Sld = MakeSlider("Penalty_Sld", optionsManager.ChangeRandomPenalty);
        optionsManager.Seed_SldA = MakeSlider("Seed_SldA", optionsManager.ChangeSeedA);
        optionsManager.Seed_SldB = MakeSlider("Seed_SldB", optionsManager.ChangeSeedB);
        optionsManager.Seed_SldC = MakeSlider("Seed_SldC", optionsManager.ChangeSeedC);
        optionsManager.Seed_SldD = MakeSlider("Seed_SldD", optionsManager.ChangeSeedD);

        // Scoring
        ScoringSystem scoringSystem = Add<ScoringSystem>("ScoringSystem");
        scoringSystem.besoManager = besoManager;
        scoringSystem.gameManager = gameManager;
        scoringSystem.ScorePanel = Panel("ScorePanel");
        // Score sliders get no listener, so changing them calls nothing.
        scoringSystem.Score_solA = MakeSlider("Score_solA", null);
        scoringSystem.Score_solB = MakeSlider("Score_solB", null);
        scoringSystem.Score_solC = MakeSlider("Score_solC", null);
        scoringSystem.Score_solD = MakeSlider("Score_solD", null);
        // The Separate toggles start on, unlike every other toggle built here.
        scoringSystem.Separate_A = MakeToggle("Separate_A", scoringSystem.SeparateA, true);
        scoringSystem.Separate_B = MakeToggle("Separate_B", scoringSystem.SeparateB, true);
        scoringSystem.Separate_C = MakeToggle("Separate_C", scoringSystem.SeparateC, true);
        scoringSystem.Separate_D = MakeToggle("Separate_D", scoringSystem.SeparateD, true);

        // Set conditions
        SetConditionsManager setConditionsManager = Add<SetConditionsManager>("SetConditionsManager");
        GameObject settings = Panel("Settings");
        GameObject setLoadPanel = Obj("SetLoadPanel");
        Add<InputField>("InputField_X", setLoadPanel.transform);
        Add<InputField>("InputField_Y", setLoadPanel.transform);
        // SetLoadPanel and its two input fields start inactive, so GameObject.Find misses them;
        // Host reaches them only through its fallback over all scene objects.
        setLoadPanel.SetActive(false);
        // BCMesh and DrawMesh sit under their panels, so they follow the panels' active state.
        BCMesh bcMesh = MakeEditMesh<BCMesh>("BCMesh", settings.transform);
        bcMesh.SetLoadPanel = setLoadPanel;
        bcMesh.mapmeshObj = mapMesh;
        bcMesh.besoManager = besoManager;
        bcMesh.CheckButton = Add<Button>("CheckButton");
        bcMesh.FixSupport = fixSupport;
        bcMesh.RollerXSupport = rollerXSupport;
        bcMesh.RollerYSupport = rollerYSupport;
        bcMesh.Load = load;
        bcMesh.prefabSize = 1;
        bcMesh.text_Loads = Add<Text>("text_Loads");
        bcMesh.text_Supports = Add<Text>("text_Supports");
        setConditionsManager.SetConditionsPanel = Panel("SetConditionsPanel");
        setConditionsManager.Settings = settings;
        setConditionsManager.bcMesh = bcMesh;
        setConditionsManager.SetLoadPanel = setLoadPanel;
        setConditionsManager.gameManager = gameManager;
        setConditionsManager.besoManager = besoManager;

        // Drawing
        GameObject drawings = Panel("Drawings");
        DrawMesh drawMesh = MakeEditMesh<DrawMesh>("DrawMesh", drawings.transform);
        drawMesh.gameManager = gameManager;
        drawMesh.besoManager = besoManager;
        drawMesh.BrushSystem = brushSystem;
        drawMesh.mapmeshObj = mapMesh;
        drawMesh.prefabSize = 1;
        drawMesh.FixSupport = fixSupport;
        drawMesh.RollerXSupport = rollerXSupport;
        drawMesh.RollerYSupport = rollerYSupport;
        drawMesh.Load = load;
        drawMesh.CirclePointer = circlePointer;
        drawMesh.SquarePointer = squarePointer;
        brushSystem.DrawingPanel = Panel("DrawingPanel");
        brushSystem.Drawings = drawings;
        brushSystem.drawMesh = drawMesh;
        brushSystem.gameManager = gameManager;
        brushSystem.besoManager = besoManager;
        // The brush sliders get no listener here.
        brushSystem.RadiusSlider = MakeSlider("RadiusSlider", null);
        brushSystem.HardnessSlider = MakeSlider("HardnessSlider", null);
        brushSystem.OpacitySlider = MakeSlider("OpacitySlider", null);
        brushSystem.PaintBtn = Add<Button>("PaintBtn");
        brushSystem.ErasureBtn = Add<Button>("ErasureBtn");
        brushSystem.NonVoidBtn = Add<Button>("NonVoidBtn");
        brushSystem.NonSolidBtn = Add<Button>("NonSolidBtn");
        brushSystem.SaveTexture = Add<Button>("SaveTexture");
        brushSystem.SolutionA = solutions[0];
        brushSystem.SolutionB = solutions[1];
        brushSystem.SolutionC = solutions[2];
        brushSystem.SolutionD = solutions[3];

        // Files
        ioSystem.dialog = Add<FileDialog>("FileDialog");
        ioSystem.IOPanel = Panel("IOPanel");
        ioSystem.besoManager = besoManager;
        ioSystem.gameManager = gameManager;
        ioSystem.drawMesh = drawMesh;
        ioSystem.brushSystem = brushSystem;
        // IOSystem is given only the first solution.
        ioSystem.solutionA = solutions[0];
        ioSystem.Save_Conditions = MakeToggle("Save_Conditions", ioSystem.ConditionsToggle);
        ioSystem.Save_ElemSensitivity = MakeToggle("Save_ElemSensitivity", ioSystem.ElemSenToggle);
        ioSystem.Save_NdlSensitivity = MakeToggle("Save_NdlSensitivity", ioSystem.NdlSenToggle);
        ioSystem.Save_MeshModel = MakeToggle("Save_MeshModel", ioSystem.MeshModelToggle);
        ioSystem.Save_Iteration = MakeToggle("Save_Iteration", ioSystem.IterationToggle);
        ioSystem.Save_Texture = MakeToggle("Save_Texture", ioSystem.TextureToggle);
        ioSystem.CheckBtn = Add<Button>("CheckBtn");

        InfoManager infoManager = Add<InfoManager>("InfoManager");
        infoManager.InfoPanel = Panel("InfoPanel");
        infoManager.gameManager = gameManager;
    }

    /// <summary>
    /// Orthographic camera: 1600 x 900 px, 100 px a world unit, world (0, 0) at the screen centre.
    /// </summary>
    static void MakeCamera()
    {
        GameObject camera = Obj("Main Camera");
        // At z -10 the camera is in front of everything built here, which lies at z 0 and -0.1,
        // since the view looks along +z.
        camera.transform.position = new Vector3(0, 0, -10);
        // Half the screen height in world units: 900 pixels over 2 × 4.5 units gives the 100
        // pixels a unit.
        camera.AddComponent<Camera>().orthographicSize = 4.5f;
    }

    static GameObject Obj(string name, Transform parent = null)
    {
        // Creating the GameObject also adds it to the engine's scene list.
        GameObject obj = new GameObject(name);
        if (parent != null)
        {
            // SetParent keeps world position and scale; every parent used here sits at the origin
            // with unit scale, so local and world values match.
            obj.transform.SetParent(parent);
        }
        return obj;
    }

    static T Add<T>(string name, Transform parent = null) where T : Component
    {
        return Obj(name, parent).AddComponent<T>();
    }

    static GameObject Panel(string name)
    {
        // A panel is a bare object holding only an Animator; the managers keep the GameObject.
        return Add<Animator>(name).gameObject;
    }

    static Slider MakeSlider(string name, UnityAction<float> onValueChanged)
    {
        Slider slider = Add<Slider>(name);
        // Every slider gets a child named Text, so a lookup of Text by name finds only the first
        // active one.
        Add<Text>("Text", slider.transform);
        // A null listener is skipped, leaving the slider unwired.
        if (onValueChanged != null)
        {
            slider.onValueChanged.AddListener(onValueChanged);
        }
        return slider;
    }

    static Toggle MakeToggle(string name, UnityAction<bool> onValueChanged, bool isOn = false)
    {
        Toggle toggle = Add<Toggle>(name);
        // isOn is set before the listener is added, so the initial state calls nothing.
        toggle.isOn = isOn;
        toggle.onValueChanged.AddListener(onValueChanged);
        return toggle;
    }

    /// <summary>
    /// An editing mesh in front of the panels, under a panel object.
    /// </summary>
    static T MakeEditMesh<T>(string name, Transform parent) where T : Component
    {
        T mesh = Add<T>(name, parent);
        mesh.gameObject.AddComponent<MeshFilter>();
        mesh.gameObject.AddComponent<MeshRenderer>();
        mesh.gameObject.AddComponent<MeshCollider>();
        // Set after parenting: the world z of -0.1 puts the mesh 0.1 units nearer the camera than
        // the panel meshes at z 0.
        mesh.transform.position = new Vector3(0, 0, -0.1f);
        return mesh;
    }

    static GameObject MakePrefab(string name, int type)
    {
        GameObject prefab = Obj(name);
        prefab.AddComponent<BoxCollider2D>();
        // Type 3 gives a load and any other type a support, each storing type on its component.
        if (type == 3)
        {
            prefab.AddComponent<LoadObj>().type = type;
        }
        else
        {
            prefab.AddComponent<SupportObj>().type = type;
        }
        // Marked after its components are added, so the template leaves the scene list and never
        // gets Awake, Start or Update.
        Engine.MarkPrefab(prefab);
        return prefab;
    }
}
