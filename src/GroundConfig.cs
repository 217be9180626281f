/*
 * Compares this config's ground meshes with those of the first RandomGround under the parent
 * TrainingPrefabRoot. It also runs Validate on any acceleration provider found on each configured
 * mesh, and logs configured meshes that are missing from that reference set.
 */
using System.Collections.Generic;
using UnityEngine;

public class GroundConfig : MonoBehaviour {

public RandomGround.Data       config;

public void Validate () {
  TrainingPrefabRoot trf = GetComponentInParent<TrainingPrefabRoot>();
  RandomGround[] rand = trf.GetComponentsInChildren<RandomGround>();

  HashSet<GameObject> set_2 = new HashSet<GameObject>();

  foreach (RandomGround.GroundOption gOp in rand[0].settings.grounds) {
    set_2.Add(gOp.groundMesh);
  }


bool anyGround = false;
float sumWgt =0;

HashSet<GameObject> set_1 = new HashSet<GameObject>();
for (int i=0; i < config.grounds.Length; i++) {

  anyGround |= config.grounds[i].enabled;
  sumWgt += config.grounds[i].weight;


  set_1.Add(config.grounds[i].groundMesh);

  IRigidbodyAccelerationProvider cc = (IRigidbodyAccelerationProvider) config.grounds[i].groundMesh.GetComponentInChildren(typeof(IRigidbodyAccelerationProvider));
  if (cc != null) {
    cc.Validate();
  }
}




if (set_1.SetEquals(set_2) == false) {
  // Leaves only meshes present in this config but absent from the reference, so meshes found only
  // in the reference are not listed.
  set_1.ExceptWith(set_2);
  Debug.Log("Sets not equal." + string.Join("", set_1));
}

}

}
