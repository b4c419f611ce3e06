/*
 * Gives a twin-gun primary skill a heat meter that can lock it out. Each shot from FireTwinGuns
 * adds heat to a GunHeat component on the character, less at higher attack speed. When heat
 * reaches 1 the gun is overheated until heat drains back to zero, and TwinGunsSkillDef reports the
 * skill as not ready for that time. GunHeat cools in FixedUpdate: normally only after a pause in
 * firing, but at once while overheated, when it also puffs smoke and plays dry-fire clicks.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.UI;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Linq;
using Path = System.IO.Path;

namespace EngiArsenal
{
	public class GunHeat:MonoBehaviour
	{
		public float heat;
		public bool overheated;
		float sinceShot=99f,smokeTimer,clickTimer;
		bool smokeLeft;
		CharacterBody body;
		static void PlaySounds(string list,GameObject source)
		{
			if(string.IsNullOrWhiteSpace(list))return;
			foreach(var name in list.Split(',')){if(!string.IsNullOrWhiteSpace(name))Util.PlaySound(name.Trim(),source);}
		}
		public void AddShot(float attackSpeed)
		{
			// Heat per shot is divided by attack speed, both floored. For example, 0.1 per shot at
			// attack speed 2 adds 0.05, so the gun overheats after 20 shots.
			heat+=Mathf.Max(0.001f,Plugin.HeatPerShot.Value)/Mathf.Max(0.1f,attackSpeed);
			sinceShot=0f;
			if(heat>=1f)
			{
				heat=1f;
				// The sound plays only when heat crosses into overheat, not on every later capped
				// shot.
				if(!overheated)PlaySounds(Plugin.OverheatSound.Value,gameObject);
				overheated=true;
				// Zeroing the timer makes the first smoke puff appear on the next tick.
				smokeTimer=0f;
			}
		}
		void FixedUpdate()
		{
			sinceShot+=Time.fixedDeltaTime;
			if(overheated)
			{
				OverheatedEffects();
				// From full heat this reaches zero after about OverheatCoolSeconds, and only then
				// is the lock released.
				heat-=Time.fixedDeltaTime/Mathf.Max(0.1f,Plugin.OverheatCoolSeconds.Value);
				if(heat<=0f)
				{
					heat=0f;
					overheated=false;
				}
			}
			else if(sinceShot>=Plugin.CoolDelay.Value)
			{
				// Ordinary cooling waits CoolDelay seconds after the last shot. At this rate, full
				// heat drains in CoolSeconds.
				heat=Mathf.Max(0f,heat-Time.fixedDeltaTime/Mathf.Max(0.1f,Plugin.CoolSeconds.Value));
			}
		}
		void OverheatedEffects()
		{
			smokeTimer-=Time.fixedDeltaTime;
			if(smokeTimer<=0f&&Plugin.OverheatSmoke.Value&&TwinGuns.Smoke)
			{
				smokeTimer=0.18f;
				smokeLeft=!smokeLeft;
				EffectManager.SimpleMuzzleFlash(TwinGuns.Smoke,gameObject,smokeLeft?"MuzzleLeft":"MuzzleRight",false);
			}
			if(!body)body=GetComponent<CharacterBody>();
			// Dry-fire clicks play only on the authoritative body while the primary button is
			// held.
			if(!body||!body.hasEffectiveAuthority||!body.inputBank)return;
			clickTimer-=Time.fixedDeltaTime;
			var primary=body.skillLocator?body.skillLocator.primary:null;
			if(body.inputBank.skill1.down&&clickTimer<=0f&&primary&&primary.skillDef==Plugin.TwinGunsSkill)
			{
				// Limits the click to one every 0.35 seconds while the button stays down.
				clickTimer=0.35f;
				PlaySounds(Plugin.DryFireSound.Value,gameObject);
			}
		}
	}
	public class TwinGunsSkillDef:SkillDef
	{
		public override bool IsReady(GenericSkill skillSlot)
		{
			var heat=skillSlot?skillSlot.GetComponent<GunHeat>():null;
			// A slot object without GunHeat counts as not overheated.
			return base.IsReady(skillSlot)&&!(heat&&heat.overheated);
		}
	}
	public class FireTwinGuns:BaseSkillState
	{
		float duration;
		public override void OnEnter()
		{
			base.OnEnter();
			// The state length sets the fire rate: a 0.2 s interval at attack speed 2 gives one
			// shot every 0.1 s.
			duration=Plugin.GunInterval.Value/attackSpeedStat;
			var heat=gameObject.GetComponent<GunHeat>()??gameObject.AddComponent<GunHeat>();
			if(heat.overheated)
			{
				// While overheated, nothing fires, and the authority returns to the main state at
				// once.
				if(isAuthority)outer.SetNextStateToMain();
				return;
			}
			heat.AddShot(attackSpeedStat);
			// GunSide lives on the character, so left and right alternate across separate state
			// instances.
			var side=gameObject.GetComponent<GunSide>()??gameObject.AddComponent<GunSide>();
			side.left=!side.left;
			string muzzle=side.left?"MuzzleLeft":"MuzzleRight";
			PlayGunAnimation(side.left);
			string sound=TwinGuns.GetSound();
			if(!string.IsNullOrEmpty(sound))Util.PlaySound(sound,gameObject);
			if(TwinGuns.Muzzleflash)EffectManager.SimpleMuzzleFlash(TwinGuns.Muzzleflash,gameObject,muzzle,false);
			Ray ray=GetAimRay();
			StartAimMode(ray,2f);
			// Only the authority fires the bullet; sounds, flashes and animation run on every
			// client.
			if(isAuthority)new BulletAttack
			{
				owner=gameObject,weapon=gameObject,origin=ray.origin,aimVector=ray.direction,
				minSpread=0f,maxSpread=Mathf.Max(0f,Plugin.GunSpread.Value),bulletCount=1,damage=damageStat*Plugin.GunDamage.Value,
				force=150f,tracerEffectPrefab=TwinGuns.Tracer,hitEffectPrefab=TwinGuns.Impact,muzzleName=muzzle,
				isCrit=RollCrit(),radius=0.15f,smartCollision=true,procCoefficient=1f,
				falloffModel=BulletAttack.FalloffModel.DefaultBullet
			}.Fire();
			characterBody.AddSpreadBloom(0.05f);
			float r=Mathf.Max(0f,Plugin.GunRecoil.Value);
			if(r>0f)AddRecoil(-0.4f*r,-0.6f*r,-0.2f*r,0.2f*r);
		}
		void PlayGunAnimation(bool left)
		{
			var animator=GetModelAnimator();
			if(!animator)return;
			// The additive layer is tried first, and the animation plays on the first layer the
			// animator actually has.
			string[] layers=left?new[]{"Gesture Left Cannon, Additive","Gesture, Left Cannon"}:new[]{"Gesture Right Cannon, Additive","Gesture, Right Cannon"};
			foreach(var layer in layers)
			{
				if(animator.GetLayerIndex(layer)>=0)
				{
					PlayAnimation(layer,left?"FireGrenadeLeft":"FireGrenadeRight");
					return;
				}
			}
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if(isAuthority&&fixedAge>=duration)outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Skill;
	}
}
