// Stand-in for Risk of Rain 2 (RoR2): the run, the stage ground and the spawning of bodies, written for this project. Not the game's code.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    // Stand-in only: what the game's run, stage and spawn systems do, reduced to what the tests and the example need.
    public static class HostWorld
    {
        private static LocalUser localUser;

        public static void StartRun(bool remoteClient)
        {
            HostLoop.Reset();
            NetworkServer.active = NetworkClient.active = true;
            NetworkSides.RemoteClient = remoteClient;
            localUser = new LocalUser();
            LocalUserManager.readOnlyLocalUsersList = new List<LocalUser> { localUser }.AsReadOnly();
            // Loading the stage clears the scene, so the ground comes after it.
            SceneManager.LoadScene("stage");
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.AddComponent<TerrainCollider>();
        }

        public static CharacterBody SpawnPlayer(GameObject bodyPrefab, Vector3 position)
        {
            CharacterBody body = null;
            NetworkSides.OnServer(() =>
            {
                GameObject go = Object.Instantiate(bodyPrefab, position, Quaternion.identity);
                body = go.GetComponent<CharacterBody>();
                (go.GetComponent<TeamComponent>() ?? go.AddComponent<TeamComponent>()).teamIndex = TeamIndex.Player;
                body.isPlayerControlled = true;
                var masterObject = new GameObject(bodyPrefab.name.Replace("Body", "") + "Master");
                masterObject.AddComponent<NetworkIdentity>();
                body.master = masterObject.AddComponent<CharacterMaster>();
                body.master.bodyPrefab = bodyPrefab;
                body.master.teamIndex = TeamIndex.Player;
                body.master.body = body;
                if (localUser != null) localUser.cachedBody = body;
                body.RecalculateStats();
                if (NetworkSides.RemoteClient)
                    go.GetComponent<NetworkIdentity>()?.AssignClientAuthority(NetworkSides.Client);
            });
            return body;
        }

        public static CharacterBody SpawnBody(string name, TeamIndex team, Vector3 position, bool champion)
        {
            CharacterBody body = null;
            NetworkSides.OnServer(() =>
            {
                // Built inactive so every part is in place before any Awake runs.
                var go = new GameObject(name + "Body") { layer = LayerIndex.body.intVal };
                go.SetActive(false);
                go.transform.position = position;
                go.AddComponent<NetworkIdentity>();
                var capsule = go.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 2f;
                go.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
                body = go.AddComponent<CharacterBody>();
                body.baseNameToken = name.ToUpperInvariant().Replace(' ', '_') + "_BODY_NAME";
                body.isChampion = champion;
                // An ally in a run is another player's body.
                body.isPlayerControlled = team == TeamIndex.Player;
                body.baseMaxHealth = champion ? 2100f : 160f;
                body.baseDamage = champion ? 40f : 12f;
                body.baseArmor = champion ? 20f : 0f;
                body.baseMoveSpeed = champion ? 5f : 7f;
                Language.SetString(body.baseNameToken, name);
                var health = go.AddComponent<HealthComponent>();
                go.AddComponent<TeamComponent>().teamIndex = team;
                go.AddComponent<CharacterMotor>();
                go.AddComponent<CharacterDirection>();
                go.AddComponent<InputBankTest>();
                go.AddComponent<SkillLocator>();
                var machine = go.AddComponent<EntityStateMachine>();
                machine.customName = "Body";
                machine.mainStateType = machine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
                var hurt = go.AddComponent<SetStateOnHurt>();
                hurt.canBeStunned = true;
                hurt.targetStateMachine = machine;
                hurt.idleStateMachine = new EntityStateMachine[0];

                var model = new GameObject("mdl" + name);
                model.transform.SetParent(go.transform, false);
                model.AddComponent<CharacterModel>().body = body;
                var locator = go.AddComponent<ModelLocator>();
                locator.modelTransform = locator.modelBaseTransform = model.transform;

                var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
                box.transform.SetParent(go.transform, false);
                var trigger = box.AddComponent<CapsuleCollider>();
                trigger.radius = 0.5f;
                trigger.height = 2f;
                trigger.isTrigger = true;
                var hurtBox = box.AddComponent<HurtBox>();
                hurtBox.healthComponent = health;
                hurtBox.isBullseye = true;

                go.SetActive(true);
                body.RecalculateStats();
            });
            return body;
        }
    }
}
